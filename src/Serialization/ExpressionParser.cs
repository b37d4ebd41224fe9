/*
 * The public entry point, converting in both directions between query text about a model type and
 * lambda expressions. Each overload builds the matching string or expression parser and hands the
 * work to it. A missing token dictionary is replaced by an empty one, so parsers always receive a
 * dictionary.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;

namespace DrabeRia.ExpressionHelpers.Serialization {
    public static class ExpressionParser {
        public static Expression<Func<TModel, bool>> Parse<TModel>(string predicate, Dictionary<string, Expression> tokens = null) {
            var parser = new StringToExpressionParser<TModel>(predicate, tokens ?? new Dictionary<string, Expression>());
            var expression = parser.ParseTyped();

            return expression;
        }

        public static Expression<Func<TModel, TResult>> Parse<TModel, TResult>(string predicate, Dictionary<string, Expression> tokens = null) {
            var parser = new StringToExpressionParser(typeof(TModel), predicate, tokens ?? new Dictionary<string, Expression>());
            var expression = parser.ParsePropertySelectorUntyped();
    
            // The parser returns an untyped lambda, so this cast throws InvalidCastException when
            // the parsed selector's delegate type is not Func<TModel, TResult>.
            return (Expression<Func<TModel, TResult>>)expression;
        }

        public static Expression Parse(Type tModel, string predicate, Dictionary<string, Expression> tokens = null) {
            var parser = new StringToExpressionParser(tModel, predicate, tokens ?? new Dictionary<string, Expression>());
            var expression = parser.ParseUntyped();

            return expression;
        }

        public static string Parse<TModel>(Expression<Func<TModel, bool>> predicate) {
            var parser = new ExpressionToStringParser<TModel>(predicate);
            return parser.Parse();
        }

        public static string Parse(Type tModel, LambdaExpression predicate) {
            var parser = new ExpressionToStringParser(tModel, predicate);
            return parser.Parse();
        }
    }
}
