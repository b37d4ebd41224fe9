/*
 * Pairs the lambda parameter with the organizer for the text; BinaryExpressionBuilder passes it to
 * StepPath.
 */
using System.Linq.Expressions;

namespace DrabeRia.ExpressionHelpers.Serialization {
    internal class ExpressionRoot {
        public Expression ParameterExpression { get; set; }
        public ExpressionOrganizer ExpressionOrganizer { get; set; }
    }
}
