/*
 * Turns an expression into text after passing it through ConstantVisitor, so the printed string
 * shows that visitor's rewritten tree.
 */
using System.Linq.Expressions;
using DrabeRia.ExpressionHelpers.Debugging;

namespace DrabeRia.ExpressionHelpers {
    public static class ExpressionPrinter{
        public static string PrintExpression(Expression expression) {
            var visitor = new ConstantVisitor();

            var output = visitor.VisitAndConvert(expression, nameof(ExpressionPrinter));

            return output.ToString();
        }
    }
}
