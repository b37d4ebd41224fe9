/*
 * Swaps every reference to one parameter instance for another while visiting a tree, and leaves
 * all other nodes as they are.
 */
using System.Linq.Expressions;

namespace DrabeRia.ExpressionHelpers.Serialization
{
    /// <summary>
    /// Replaces expression parameters. 
    /// </summary>
    internal class ParameterReplacerVisitor : ExpressionVisitor
    {
        private readonly ParameterExpression _from;
        private readonly ParameterExpression _to;

        /// <inheritdoc />
        public ParameterReplacerVisitor(ParameterExpression from, ParameterExpression to)
        {
            _from = @from;
            _to = to;
        }

        /// <inheritdoc />
        protected override Expression VisitParameter(ParameterExpression node)
        {
            // The == here is reference equality, so a separate parameter with the same name and
            // type is not replaced.
            return node == _from ? _to : base.VisitParameter(node);
        }
    }
}
