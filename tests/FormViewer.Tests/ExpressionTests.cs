/*
 * Checks ExpressionService.EvaluateBool on key values that Conversion.StringToDictionary parses
 * from comma-separated name,value pairs.
 */
using Telranor.Forms;
using Telranor.Forms.Expressions;
using Xunit;

namespace Telranor.Tests
{
    public class ExpressionTests
    {
        // The key values arrive as FormControl.SetKeyValueString hands them to its ExpressionService.
        private static bool Evaluate(string keyValues, string expression, bool defaultValue = false)
        {
            return new ExpressionService(Conversion.StringToDictionary(keyValues)).EvaluateBool(expression, defaultValue);
        }

        /// <summary>
        /// With "a,0,b,1", a is 0 and !b is false, so the result is false. In the other two rows
        /// one side is true.
        /// </summary>
        [Theory]
        [InlineData("a,0,b,1", false)]
        [InlineData("a,0,b,0", true)]
        [InlineData("a,1,b,1", true)]
        public void OrWithNegatedKey(string keyValues, bool expected)
        {
            Assert.Equal(expected, Evaluate(keyValues, "{a} || !{b}"));
        }

        [Fact]
        public void MissingKeyCountsAsZero()
        {
            // Passing true as the default does not rescue a missing key, which evaluates as 0. A
            // null key-value string is accepted and behaves like an empty one.
            Assert.False(Evaluate("a,1", "{missing}", true));
            Assert.True(Evaluate(null, "!{missing}"));
        }

        [Fact]
        public void EmptyTextGivesDefault()
        {
            // Text that is only whitespace returns whatever default was passed in, whatever the
            // key values are.
            Assert.True(Evaluate("a,0", "   ", true));
            Assert.False(Evaluate("a,1", "   ", false));
        }
    }
}
