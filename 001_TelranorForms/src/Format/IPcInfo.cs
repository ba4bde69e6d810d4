/*
 * Contract supplying two strings, a name and a description.
 */
namespace Telranor.Forms.Format
{
    public interface IPcInfo
    {
        string GetName();

        string GetDescription();
    }
}
