/*
 * Small string helpers for the text parser: cutting off the first word, checking for quotes,
 * listing character positions, and splitting an expression into words.
 */
using System.Linq;
using System.Collections.Generic;

namespace DrabeRia.ExpressionHelpers {
    internal static class StringExtensions {
        public static string SplitAndGetFirst(this string input, char toSplit = ' ') {
            if (input is null)
                return null;

            return input.Split(toSplit).First();
        }

        /// <summary>
        /// The prefix is not checked; only its length is removed. For example, "and x" with "and"
        /// gives "x".
        /// </summary>
        public static string TakeFromStart(this string input, string toTake) {
            return input.Substring(toTake.Length).Trim(' ');
        }

        /// <summary>
        /// Returns indices in ascending order, and null for a null input.
        /// </summary>
        public static List<int> GetPositionsOf(this string input, char toFind) {
            if (input is null)
                return null;
            
            return input.Select((x, i) => new {val = x, pos = i})
                  .Where( x => x.val == toFind)
                  .Select( x => x.pos)
                  .ToList();
        }

        /// <summary>
        /// A lone "'" passes, because its first and last character are the same quote.
        /// </summary>
        public static bool IsConstantRepresentative(this string input) {
            return !string.IsNullOrWhiteSpace(input) && input.First() == '\'' && input.Last() == '\'';
        }

        /// <summary>
        /// Strips only when both ends match; otherwise the input comes back unchanged.
        /// </summary>
        public static string TrimStartAndEnd(this string input, string fromStart, string fromEnd) {
            if (!input.StartsWith(fromStart) || !input.EndsWith(fromEnd))
                return input;

            input = input.Substring(fromStart.Length);

            return input.Substring(0, input.Length - fromEnd.Length);
        }

        /// <summary>
        /// Letters and digits join into words, and a '.' after a word joins it, so "a.b" and "3.5"
        /// each stay one word. Every other character, spaces included, is a word of its own: "a.b
        /// &gt;= 3" gives "a.b", " ", "&gt;", "=", " ", "3". A double quote opens a literal, and
        /// everything up to the closing quote, quotes included, merges into one word.
        /// </summary>
        public static IEnumerable<string> BreakExpressionIntoWords(this string input) {
            var specialToSplit = new char[] { '.' };
            var literalWrap = new char[] { '"' };
            var literalOpen = false;

            var chars = input.ToArray();
            var words = new List<(string val, bool forceSplit)>();

            foreach (var current in chars) {
                var lastChar = words.Count == 0 || words.Last().forceSplit;
                var wordHasSpecial = specialToSplit.Contains(current) && !lastChar;
                var isNewWord = (char.IsLetter(current) || char.IsNumber(current)) || wordHasSpecial;
                var shouldMerge = isNewWord && (!lastChar || specialToSplit.Any(x => words.Count != 0 && words.Last().val.EndsWith(x.ToString()))) || literalOpen;

                if (literalWrap.Contains(current)) {
                    literalOpen = !literalOpen;
                }

                if (!shouldMerge) {
                    words.Add((current.ToString(), !isNewWord));
                } else {
                    var newWord = words.Last().val + current.ToString();
                    words.RemoveAt(words.Count - 1);
                    words.Add((newWord, false));
                }
            }

            return words.Select(x => x.val);
        }
    }
}
