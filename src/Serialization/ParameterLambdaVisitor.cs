/*
 * Rebinds parameter references in a visited tree to a given set of parameters, matching each one
 * by type rather than by name or instance.
 */
using System.Linq;
using System.Linq.Expressions;

namespace DrabeRia.ExpressionHelpers.Serialization
{
    //https://stackoverflow.com/questions/22196006/when-using-expression-net-how-do-i-build-a-lambdaexpression-with-a-given-express
    internal class ParameterLambdaVisitor : ExpressionVisitor
    {
        private readonly ParameterExpression[] _parameters;

        internal ParameterLambdaVisitor(ParameterExpression[] parameters)
        {
            _parameters = parameters;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            // When several given parameters share the node's type, the first one wins; a node
            // whose type matches none is kept.
            var outerParam = _parameters.FirstOrDefault(x => x.Type == node.Type);

            if (outerParam != null)
            {
                node = outerParam;
            }

            return base.VisitParameter(node);
        }
    }
}
