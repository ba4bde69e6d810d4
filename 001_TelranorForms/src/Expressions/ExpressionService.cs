/*
 * Turns visibility and selection expression strings into booleans. The text is split on "||" into
 * parts that are ORed together. In each part, {key} placeholders are replaced from the dictionary
 * (unknown keys become "0"), and one or more leading "!" negate it. A part is false only when it
 * reads "false" in any case or exactly "0"; empty input returns the caller's default.
 */
using System.Collections.Generic;


namespace Telranor.Forms.Expressions
{
    public class ExpressionService
    {
        /// <summary>
        /// Settable, and read at each evaluation; a null dictionary turns every placeholder into
        /// "0".
        /// </summary>
        public Dictionary<string, string> KeyValues { get; set; }

        public ExpressionService(Dictionary<string, string> keyValues)
        {
            KeyValues = keyValues;
        }

		/// <summary>
		/// Evaluates the expressions passed in and returns the final boolean outcome.
		/// </summary>
		/// <param name="expressionText">the expression being evaluated</param>
		/// <param name="defaultValue">the value to return if the expression is empty</param>
		/// <returns>true or false based on the results of the expression being evaluated.</returns>
		public bool EvaluateBool(string expressionText, bool defaultValue)
        {
            // Whitespace-only text counts as empty and returns the default.
            expressionText = expressionText?.Trim();
            if (string.IsNullOrEmpty(expressionText))
            {
                return defaultValue;
            }

            // A fresh expression tree is built on every call; nothing is cached.
            OrExpression orExpression = new OrExpression(expressionText, KeyValues);
            return orExpression.EvaluateBool();
        }
    }

    public class OrExpression : IExpression
    {
        private Dictionary<string, string> _keyValues;
        private readonly List<IExpression> _expressions = new List<IExpression>();

        public OrExpression(string text, Dictionary<string, string> keyValues)
        {
            _keyValues = keyValues;
            // Splitting happens before substitution, so a value containing "||" never adds parts.
            // There is no "&&" or grouping, and a whitespace-only part such as the tail of "a || "
            // evaluates true.
            string[] parts = text.Split(new[] { "||" }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                _expressions.Add(new SimpleExpression(part, _keyValues));
            }
        }

        public bool EvaluateBool()
        {
            // Stops at the first true part. Text of only "||" leaves no parts and yields false.
            foreach (IExpression expression in _expressions)
            {
                if (expression.EvaluateBool())
                {
                    return true;
                }
            }

            //If we got here, all expressions were false, so this one is false too.
            return false;
        }
    }

    public class SimpleExpression : IExpression
    {
        private readonly string _text;
        private readonly Dictionary<string, string> _keyValues;

        public SimpleExpression(string text, Dictionary<string, string> keyValues)
        {
            _text = text;
            _keyValues = keyValues;
        }

        public bool EvaluateBool()
        {
            // Empty text counts as true.
            if (string.IsNullOrEmpty(_text))
            {
                return true;
            }

            string expressionText = ReplaceKeysWithValues(_text, _keyValues).Trim();
            bool flip = false;
            if (expressionText.StartsWith("!"))
            {
                flip = true;
                // TrimStart removes every leading "!", so "!!x" acts as one negation, the same as
                // "!x".
                expressionText = expressionText.TrimStart(new char[] { '!' });
            }
            expressionText = expressionText.Trim();
            // Example: "{Age}" with Age "0" is false, and "!{Missing}" becomes "!0", which is
            // true. "no", "00" and "0.0" all count as true.
            if (string.Compare(expressionText, bool.FalseString, System.StringComparison.OrdinalIgnoreCase) == 0 || expressionText == "0")
            {
                if (!flip)
                {
                    return false;
                }
                return true;
            }
            if (!flip)
            {
                return true;
            }
            return false;
        }

        private string ReplaceKeysWithValues(string text, Dictionary<string, string> keyValuePairs)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // The non-greedy pattern lets "{a}{b}" yield the two keys a and b, and Replace swaps
            // every occurrence of each.
            var matches = System.Text.RegularExpressions.Regex.Matches(text, @"\{(.*?)\}");
            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                string key = match.Groups[1].Value;
                string value = "0";
                bool found = keyValuePairs?.TryGetValue(key, out value) == true;
                if (!found)
                {
                    // TryGetValue sets value to null on a miss, so the "0" fallback must be
                    // assigned again.
                    value = "0";
                }

                text = text.Replace("{" + key + "}", value);
            }

            return text;
        }
    }
}
