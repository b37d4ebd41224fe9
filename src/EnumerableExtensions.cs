/*
 * Two LINQ-style helpers: one drops a number of items from the end of a sequence, the other
 * returns a fallback value when no single match is found.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace DrabeRia.ExpressionHelpers {
    static class EnumerableExtensions {
        /// <summary>
        /// The whole sequence is copied into a list to get its count. For example, 5 items with
        /// last = 2 yield the first 3, and 2 items with last = 2 yield nothing.
        /// </summary>
        public static IEnumerable<T> SkipLast<T>(this IEnumerable<T> collection, int last = 1) {
            var list = collection.ToList();

            if (list.Count > last) {
                return list.Take(list.Count - last);
            }else
                return Enumerable.Empty<T>();
        }

        /// <summary>
        /// Any null result is replaced by defaultValue. That covers no match and also a match whose
        /// element is itself null. More than one match still throws, as SingleOrDefault does.
        /// </summary>
        public static T SingleOrDefault<T>(this IEnumerable<T> collection, Func<T, bool> predicate, T defaultValue) {
            var value = collection.SingleOrDefault(predicate);

            return value == null ? defaultValue : value;
        }
    }
}
