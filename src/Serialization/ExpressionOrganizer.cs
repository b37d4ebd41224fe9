/*
 * Prepares query text for parsing by hiding the parts that would confuse splitting it into words.
 * The constructor first replaces each single-quoted literal with a quoted GUID key and stores the
 * unescaped text under that key. It then replaces each method call, meaning a name directly
 * followed by '(', with a backtick-wrapped key. Literals must go first, so that quotes or brackets
 * inside them are never taken for calls. Organizers made from substrings share the same two
 * dictionaries, so any key can later be turned back into its text.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace DrabeRia.ExpressionHelpers.Serialization {
    internal class ExpressionOrganizer {
        /// <summary>
        /// Starts as the input text and is rewritten in place by both passes.
        /// </summary>
        public string SubstitutedExpressionString { get; private set; }
        /// <summary>
        /// The same dictionary objects are handed to every organizer made by CreateFromSubString,
        /// so keys added by one are visible to all of them.
        /// </summary>
        public IDictionary<string, string> ValueSubstitutions = new Dictionary<string, string>();
        public IDictionary<string, string> MethodSubstitutions = new Dictionary<string, string>();

        private readonly string _expressionString;

        /// <summary>
        /// Used only by CreateFromSubString, which sets all state through the initializer and runs
        /// neither pass.
        /// </summary>
        protected ExpressionOrganizer() {

        }

        public ExpressionOrganizer(string expressionString) {
            _expressionString = expressionString;

            SeparateConstants();
            SeperateMethodArguments();
        }

        private void SeparateConstants() {
            SubstitutedExpressionString = _expressionString ?? "";

            var positions = _expressionString.GetPositionsOf('\'');

            // Inside a constant a doubled quote stands for one quote, so that pair is taken out
            // before the rest are paired in order.
            for (var i = 1; i + 1 < positions.Count;) {
                // The loop starts at index 1, so an opening quote is never taken as an escape. For
                // 'it''s' the positions 0, 3, 4, 6 become 0, 6, the text it''s is extracted, and
                // it's is stored.
                if (positions[i + 1] == positions[i] + 1)
                    positions.RemoveRange(i, 2);
                else
                    i = i + 2;
            }

            if (positions.Count % 2 != 0)
                throw new ArgumentException("Expression has an off number of single quote chars, unable to continue.");

            var foundConstants = new List<string>();

            for (var i = 0; i < positions.Count; i = i + 2) {
                foundConstants.Add(_expressionString.Substring(positions[i] + 1, positions[i + 1] - positions[i] - 1));
            }

            SubstitutedExpressionString = _expressionString ?? "";

            // Longest literals are replaced first, so a shorter literal that also appears inside a
            // longer one is not replaced there. Each literal still has its doubled quotes at this
            // point, so it matches the source text exactly; only the stored value is unescaped.
            foundConstants.OrderByDescending(x => x.Length).ToList().ForEach(x => {
                var substitution = Guid.NewGuid().ToString();
                SubstitutedExpressionString = SubstitutedExpressionString.Replace(Stringify(x), Stringify(substitution));

                ValueSubstitutions.Add(substitution, x.Replace("''", "'"));
            });
        }

        private void SeperateMethodArguments() {
            // Most bracket-nested calls are replaced first, and the longer of two at one depth, so a
            // call that is the tail of another is not replaced inside it; inner calls already inside
            // a replaced outer one are skipped by the Contains check.
            GetMethodPositions()
                .Select(x => SubstitutedExpressionString.Substring(x.start, x.end - x.start))
                .OrderByDescending(x => x.Count(y => y == '('))
                .ThenByDescending(x => x.Length)
                .ToList()
                .ForEach(x => {
                    if (!SubstitutedExpressionString.Contains(x))
                        return;

                    var substitution = Guid.NewGuid().ToString();

                    // The stored text can still hold literal keys and inner calls that were not
                    // replaced.
                    MethodSubstitutions.Add(substitution, x);

                    SubstitutedExpressionString = SubstitutedExpressionString.Replace(x, methodStringify(substitution));
                });
        }

        /// <summary>
        /// For each call's bracket, it walks back to the previous space or '(' to find where the
        /// name starts, and this includes any dotted prefix such as x.Contains. It then walks
        /// forward, counting nested brackets, to the matching ')'. For "A Foo(b)" the bracket is at
        /// index 5, i stops at 1, and the span (2, 8) is "Foo(b)". A name at index 0 leaves i at
        /// -1, so start + 1 is 0.
        /// </summary>
        private IEnumerable<(int start, int end)> GetMethodPositions() {
            var toReturn = new List<(int start, int end)>();

            foreach (var methodBracketLocation in GetMethodBracketStartPositions()) {
                var start = methodBracketLocation;

                //Go back until there is the first space or a bracket
                {
                    var i = start;

                    while (i-- > 0 && (SubstitutedExpressionString[i] != ' ' && SubstitutedExpressionString[i] != '('))
                        ;

                    start = i;
                }

                var j = methodBracketLocation + 1; //Skip the originial bracket;
                var foundCount = 0;
                for (; j < SubstitutedExpressionString.Length && (foundCount > 0 || SubstitutedExpressionString[j] != ')'); j++) {
                    if (SubstitutedExpressionString[j] == ')')
                        foundCount--;

                    if (SubstitutedExpressionString[j] == '(')
                        foundCount++;
                }

                j++; //We add an extra to go past the last expression and in methodStrings end they don't seem to break down;

                // An unclosed call runs to the end of the string, and this cap keeps the later
                // Substring call within range.
                if (j > SubstitutedExpressionString.Length)
                    j = SubstitutedExpressionString.Length;

                toReturn.Add((start + 1, j));
            }

            return toReturn;
        }

        /// <summary>
        /// Only a '(' directly after a letter or digit counts as a call, so grouping brackets such
        /// as those in "(a or b)" are left alone. Index 0 is skipped because it has no previous
        /// character.
        /// </summary>
        private IEnumerable<int> GetMethodBracketStartPositions() {
            return SubstitutedExpressionString
                .GetPositionsOf('(').Where(x => x != 0)
                .Select(x => new { prev = SubstitutedExpressionString[x - 1], loc = x })
                .Where(x => char.IsLetterOrDigit(x.prev))
                .Select(x => x.loc);
        }

        public ExpressionOrganizer CreateFromSubString(string substring) {
            return new ExpressionOrganizer() { SubstitutedExpressionString = substring, ValueSubstitutions = ValueSubstitutions, MethodSubstitutions = MethodSubstitutions };
        }

        /// <summary>
        /// Accepts the key with or without its quotes and returns null for a key it does not know.
        /// </summary>
        public string GetValue(string key) {
            return ValueSubstitutions.TryGetValue(key.Trim('\''), out var value) ? value : null;
        }

        /// <summary>
        /// An unknown key throws KeyNotFoundException. GUID text contains no backticks or quotes,
        /// so trimming always gives back the exact key.
        /// </summary>
        public string GetMethod(string expression) {
            return MethodSubstitutions[expression.Trim('`')];
        }

        internal static string Stringify(string input) {
            return "'" + input + "'";
        }

        internal static string methodStringify(string input) {
            return "`" + input + "`";
        }
    }
}
