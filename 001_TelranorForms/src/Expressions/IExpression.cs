/*
 * Contract shared by the expression classes: evaluate to a boolean.
 */
namespace Telranor.Forms.Expressions
{
    public interface IExpression
    {
        bool EvaluateBool();
    }
}
