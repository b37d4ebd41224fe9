/*
 * Rewrites an expression tree so each parameter reference becomes the first supplied parameter of
 * exactly the same type, leaving unmatched parameters unchanged.
 */
using System.Linq;
using System.Linq.Expressions;

#nullable enable

namespace DrabeRia.ExpressionHelpers.Serialization
{
	internal class LambdaVisitor : ExpressionVisitor
	{
		private readonly ParameterExpression[] _parameters;

		internal LambdaVisitor(ParameterExpression[] parameters)
		{
			_parameters = parameters;
		}

		protected override Expression VisitParameter(ParameterExpression node)
		{
			// Matching is by type only, so when several supplied parameters share a type, the
			// earliest one wins.
			var p = _parameters.FirstOrDefault(x => x.Type == node.Type);
			if (p != null)
			{
				node = p;
			}
			return base.VisitParameter(node);
		}
	}
}
