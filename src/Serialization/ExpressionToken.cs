/*
 * Generate is a marker called inside a lambda: when run it only returns the default value.
 * ExpressionTokenLambdaVisitor replaces each call to it with a node whose node type is Constant,
 * whose type is the generic argument, and which prints as the token text between $ signs.
 */
using System;
using System.Reflection;
using System.Linq.Expressions;

namespace DrabeRia.ExpressionHelpers.Serialization {
    public static class ExpressionToken {
        public static TExpressionType Generate<TExpressionType>(string tokenValue) {
            return default(TExpressionType);
        }
    }

    internal class ExpressionTokenLambdaVisitor : ExpressionVisitor {
        private static Type ExpressionTokenType = typeof(ExpressionToken);

        protected override Expression VisitMethodCall(MethodCallExpression node) {
            // Calls are matched on ReflectedType, so any method on ExpressionToken other than
            // Generate throws NotImplementedException.
            if (node?.Method?.ReflectedType == ExpressionTokenType) {
                return node.Method.Name switch
                {
                    nameof(ExpressionToken.Generate) => new ExpressionTokenImplementation((string)Resolve(node.Arguments[0]), node.Method.GetGenericArguments()[0]),
                    _ => throw new NotImplementedException("Unknown ExpressionToken method")
                };
            }

            return base.VisitMethodCall(node);
        }

        /// <summary>
        /// Evaluates the token argument by compiling it into a lambda with no parameters and
        /// running it. This works for constants and captured variables, but an argument that uses
        /// the outer lambda's parameters cannot be compiled here.
        /// </summary>
        static object Resolve(Expression expression) {
            var lambdaExpression = Expression.Lambda(expression, Array.Empty<ParameterExpression>());
            return lambdaExpression.Compile().DynamicInvoke(Array.Empty<object>());
        }

        private class ExpressionTokenImplementation : Expression {
            private readonly string _tokenValue;
            private readonly Type _forType;

            /// <summary>
            /// This reports the Constant node type without being a ConstantExpression, so tests
            /// such as "is ConstantExpression" do not match it.
            /// </summary>
            public sealed override ExpressionType NodeType => ExpressionType.Constant;
            public override Type Type => _forType;

            public object Value => throw new NotImplementedException();

            public ExpressionTokenImplementation(string tokenValue, Type forType) {
                _tokenValue = tokenValue;
                _forType = forType;
            }

            public override string ToString()
            {
                return "$" + _tokenValue + "$";
            }
        }
    }
}
