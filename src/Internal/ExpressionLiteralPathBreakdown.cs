/*
 * Turns one textual path token into an Expression. Constant placeholders, "null" and "this" are
 * handled directly. Otherwise each dotted part is applied in turn to the expression built so far,
 * as a method call, a property or field access, or a static property on a type found by name.
 */
using DrabeRia.ExpressionHelpers.Serialization;
using DrabeRia.ExpressionHelpers.Serialization.MemberResolution;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace DrabeRia.ExpressionHelpers.Internal
{
    internal static class ExpressionLiteralPathBreakdown
    {
        public static Expression StepPath(ExpressionRoot expressionRoot, Dictionary<string, Expression> substitutionValues, Expression expression, string memberOrMethod)
        {
            // Tokens the extension marks as constant placeholders take their value from the
            // organizer instead of from the text.
            if (memberOrMethod.IsConstantRepresentative())
                return Expression.Constant(expressionRoot.ExpressionOrganizer.GetValue(memberOrMethod));
            if (memberOrMethod == "null")
                return Expression.Constant(null);
            if (memberOrMethod == "this")
                return expression;

            string[] splitArray = memberOrMethod.Split('.');
            bool skipSegment = false;
            // Each part reads from the result of the previous part, so "a.b" reads member b of
            // member a of the incoming expression.
            foreach (string memberMethod in splitArray)
            {
                if (skipSegment)
                {
                    skipSegment = false;
                    continue;
                }

                // The method check runs first, so a name that passes both checks is built as a
                // call; the builder gets the root and the substitutions, not the current
                // expression.
                if (MemberChecks.CheckIsMethod(memberMethod, expressionRoot.ExpressionOrganizer))
                    expression = new MethodCallExpressionBuilder(expressionRoot, memberMethod, substitutionValues).Create();
                else if (MemberChecks.CheckIsMemberProperty(memberMethod, expression.Type))
                    expression = Expression.PropertyOrField(expression, memberMethod);
                else
                {
                    Type staticType = StaticTypeHelpers.TryFindMatchingTypeByName(memberMethod);
                    if (staticType != null && memberOrMethod.Contains('.'))
                    {
                        // The property name is the second dotted part of the whole token; e.g.
                        // "DateTime.Now" reads static Now on the type matched for "DateTime", and
                        // skipSegment then passes over "Now".
                        expression = Expression.Property(null, staticType, memberOrMethod.Split('.')[1]);
                        skipSegment = true;
                    }
                    else
                        throw new NotImplementedException("Unable to process expression");
                }
            }

            return expression;
        }
    }
}
