/*
 * Replaces member accesses that can be evaluated without any lambda parameter by
 * ExtendedPropertyExpression nodes, which print as a dotted member path together with its current
 * value. Members that hang off a parameter stay as they are. VisitMember evaluates the member, and
 * the recursive resolver builds the path by prepending names while walking inward.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
// ReSharper disable once RedundantUsingDirective

namespace DrabeRia.ExpressionHelpers.Debugging
{
    internal class ConstantVisitor : ExpressionVisitor
    {
        protected override Expression VisitMember(MemberExpression node)
        {
            try
            {
                // Compiling the bare member access throws when the chain reaches a lambda
                // parameter, because that parameter is unbound in the new lambda; the catch then
                // keeps the original node.
                object value = Expression.Lambda(node).Compile().DynamicInvoke();
                string name = ResolveMemberExpressionName(node);
                // The replacement is returned without visiting its children, so inner members of a
                // replaced chain are not rewritten separately.
                return string.IsNullOrWhiteSpace(name) ? base.VisitMember(node) : new ExtendedPropertyExpression(name, value, node.Type);
            }
            catch
            {
                return base.VisitMember(node);
            }
        }

        private string ResolveMemberExpressionName(MemberExpression memberExpression)
        {
            List<string> currentList = new List<string>();
            ResolveMemberExpressionName(memberExpression, currentList);
            return !currentList.Any() ? null : string.Join(".", currentList);
        }

        /// <summary>
        /// Example: for a captured local `item` read as `item.Name`, the outer call prepends
        /// "Name"; the inner call sees a constant (the closure) and prepends "item", giving
        /// "item.Name".
        /// </summary>
        private void ResolveMemberExpressionName(MemberExpression memberExpression, List<string> currentList)
        {
            void insertMemberName()
            {
                if (string.IsNullOrEmpty(memberExpression.Member.Name))
                    return;
                currentList.Insert(0, memberExpression.Member.Name);
            }

            Expression expression = memberExpression?.Expression;

            if (expression is ParameterExpression)
            {
                // Names prepended by outer calls are wiped here, so a parameter-rooted chain
                // yields an empty path and the caller keeps the node unchanged.
                currentList.Clear();
                return;
            }
            if (!(expression is MemberExpression innerMemberExpression))
            {
                insertMemberName();
                return;
            }

            if (memberExpression?.NodeType == ExpressionType.Constant || memberExpression.NodeType == ExpressionType.MemberAccess)
                insertMemberName();

            ResolveMemberExpressionName(innerMemberExpression, currentList);
        }
    }
}
