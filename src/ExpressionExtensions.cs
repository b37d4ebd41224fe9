/*
 * Rewrites a lambda through ParameterLambdaVisitor, which is built from that lambda's own
 * parameter list. The generic overload keeps the Expression<T> type on the result.
 */
using System.Linq;
using System.Linq.Expressions;
using DrabeRia.ExpressionHelpers.Serialization;

namespace DrabeRia.ExpressionHelpers {
    public static class ExpressionExtensions {
        public static LambdaExpression SanitizeParameters(this LambdaExpression expression) {
            var parameterVisitor = new ParameterLambdaVisitor(expression.Parameters.ToArray());

            // VisitAndConvert throws InvalidOperationException when the visitor returns a node of
            // a different type. The name passed here is used in that exception's message.
            var output = parameterVisitor.VisitAndConvert(expression, nameof(ExpressionExtensions));

            return output;
        }

        public static Expression<T> SanitizeParameters<T>(this Expression<T> expression) {
            var parameterVisitor = new ParameterLambdaVisitor(expression.Parameters.ToArray());

            var output = parameterVisitor.VisitAndConvert(expression, nameof(ExpressionExtensions));

            return output;
        }
    }
}
