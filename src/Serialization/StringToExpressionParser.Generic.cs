/*
 * Typed front end that fixes the parser's parameter type to TModel and replaces a null token
 * dictionary with an empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using DrabeRia.ExpressionHelpers.Internal;
using DrabeRia.ExpressionHelpers.Serialization.MemberResolution;

namespace DrabeRia.ExpressionHelpers.Serialization {
    internal class StringToExpressionParser<TModel> : StringToExpressionParser {
        public StringToExpressionParser( string predicate ,
                                         Dictionary<string , Expression> tokens ) : base( typeof( TModel ) ,
                                                                                          predicate ,
                                                                                          tokens ?? new Dictionary<string , Expression>() ) { }

        /// <summary>
        /// The as cast gives null when the parsed body is not bool, since the untyped lambda's
        /// delegate type follows its body type.
        /// </summary>
        public Expression<Func<TModel , bool>> ParseTyped() => ParseUntyped() as Expression<Func<TModel , bool>>;

        /// <summary>
        /// Null unless TResult is exactly the selector's body type; an int member reached through a
        /// ? segment is int?, so TResult must be int? there.
        /// </summary>
        public Expression<Func<TModel , TResult>> ParsePropertySelector<TResult>() =>
                ParsePropertySelectorUntyped() as Expression<Func<TModel , TResult>>;
    }
}
