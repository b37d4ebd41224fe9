/*
 * Collects named expressions with collection-initializer syntax: IEnumerable plus Add lets callers
 * write { { key, () => value } }. Built returns the internal dictionary itself, so later Adds show
 * up in it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace DrabeRia.ExpressionHelpers.Serialization
{
    public class TokenDictionaryBuilder : IEnumerable
    {
        private readonly Dictionary<string, Expression> _dictionary = new Dictionary<string, Expression>();

        public Dictionary<string, Expression> Built
        {
            get { return _dictionary; }
        }

        /// <summary>
        /// Only the lambda body is stored; a captured local stays a closure field read, so its
        /// value is taken when the built expression runs. A duplicate key throws from
        /// Dictionary.Add.
        /// </summary>
        public void Add<T>(string key, Expression<Func<T>> selector) {
            _dictionary.Add(key, selector.Body);
        }

        public IEnumerator GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }
    }
}
