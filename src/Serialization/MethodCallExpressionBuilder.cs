/*
 * Turns the text of one method call, taken from the expression root's organizer, into a call
 * expression bound to the root's parameter. Create splits the text into a member path and a method
 * name, resolves the call target from that path, and builds each argument as a constant, a
 * property path on the parameter, or a parsed sub-expression. It then lets MethodResolver pick the
 * method and the final arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DrabeRia.ExpressionHelpers.Internal;
using DrabeRia.ExpressionHelpers.Serialization.MemberResolution;

namespace DrabeRia.ExpressionHelpers.Serialization
{
    /// <summary>
    /// Builds MethodCallExpressions from their String representation.
    /// </summary>
    internal class MethodCallExpressionBuilder
    {
        private readonly string _expression;
        private readonly Dictionary<string, Expression> _substitutionValues;
        private readonly ExpressionRoot _expressionRoot;

        public MethodCallExpressionBuilder(ExpressionRoot expressionRoot, string expression, Dictionary<string, Expression> substitutionValues)
        {
            _expressionRoot = expressionRoot;
            _expression = expression;
            _substitutionValues = substitutionValues;
        }

        public Expression Create()
        {
            var methodText = _expressionRoot.ExpressionOrganizer.GetMethod(_expression);
            // For "Name.StartsWith(x)", the text before '(' is "Name.StartsWith": every segment
            // but the last gives the path "Name", and the rest after that path and its dot gives
            // "StartsWith". Text with no dot leaves the path empty.
            var properties = string.Join(".", methodText.Split('(').First().Split('.').SkipLast(1));
            var methodName = methodText.Split('(').First().Substring(properties.Length == 0 ? 0 : properties.Length + 1);

            var propertyExpression = GetPropertyExpression(_expressionRoot, methodText);
            var args = ProcessMethodCallArguments(_expressionRoot, methodText, properties, methodName, propertyExpression);
            // The resolver can hand back a changed argument list, so it replaces args before any
            // call is built.
            var(resolvedMethod, newArgs, isExtension) = new MethodResolver(_expressionRoot, propertyExpression, args, methodName).GetTargetMethod();
            args = newArgs;

            if (isExtension)
            {
                return Expression.Call(null, resolvedMethod, args.ChangeArrayType(resolvedMethod));
            }

            // Value-type targets cannot be compared with an object null, and a call that does not
            // return bool cannot be joined with AndAlso, so these are called directly.
            if (propertyExpression.Type.IsValueType || resolvedMethod.ReturnType != typeof(bool))
            {
                return Expression.Call(propertyExpression, resolvedMethod, args.ChangeArrayType(resolvedMethod));
            }

            // Reference-type targets with a bool result become target != null AndAlso call, so a
            // null target yields false without the call being made.
            return Expression.AndAlso(
                                Expression.NotEqual(
                                    propertyExpression,
                                    Expression.Constant(null)),
                                Expression.Call(propertyExpression, resolvedMethod, args.ChangeArrayType(resolvedMethod)));
        }

        private Expression GetPropertyExpression(ExpressionRoot expressionRoot, string methodText)
        {
            // If the first segment is neither "this" nor a member of the parameter type, it must
            // name a type that StaticTypeHelpers can find, or the text is rejected.
            if (methodText.Split('.')[0] != "this" && !methodText.Split('.')[0].CheckIsMemberProperty(expressionRoot.ParameterExpression.Type))
            {
                var type = StaticTypeHelpers.TryFindMatchingTypeByName(methodText.Split('.')[0]);
                if (type == null)
                {
                    throw new NotImplementedException($"Unable to process method text {methodText}");
                }

                Expression.Property(null, type, methodText.Split('.')[1]);
            }

            return ExpressionLiteralPathBreakdown.StepPath(expressionRoot, _substitutionValues, expressionRoot.ParameterExpression, string.Join(".", methodText.Split('(').First().Split('.').SkipLast(1)));
        }

        private Expression[] ProcessMethodCallArguments(ExpressionRoot expressionRoot, string methodText, string properties, string methodName, Expression propertyExpression )
        {
            // Arguments begin after the path, its dot and the name, so "Name.StartsWith(x)" gives
            // index 4+10+1=15 and the text "(x)". One bracket pair is trimmed, the rest is split
            // on commas, and each piece tries the three sources in order. Pieces that none of them
            // resolve are dropped.
            return TrimBrackets(methodText.Substring((properties.Length + methodName.Length + 1)))
                .Split(',')
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select((x, i) => WrapValue(expressionRoot.ExpressionOrganizer.GetValue(x)) //Check for Constants
                            ?? GetProperty(expressionRoot, x) //Check for Property on parameter type.
                            ?? GetExpression(expressionRoot, x, propertyExpression)) //Check for Expression
                .Where(x => x != null)
                .ToArray();
        }

        private static Expression WrapValue(object value)
        {
            return value == null ? null : Expression.Constant(value);
        }

        private static Expression GetProperty(ExpressionRoot expressionRoot, string name)
        {
            try
            {
                // Each dotted segment becomes a property or field access, so "Address.City" gives
                // param.Address.City. An unknown member throws, and the null that results sends
                // the caller on to GetExpression.
                return name.Split('.').Aggregate(expressionRoot.ParameterExpression, Expression.PropertyOrField);
            }
            catch
            {
                return null;
            }
        }

        private Expression GetExpression(ExpressionRoot expressionRoot, string expressionString, Expression propertyExpression)
        {
            var stringiFied = expressionString ?? "";

            stringiFied = expressionRoot.ExpressionOrganizer.ValueSubstitutions.Union(expressionRoot.ExpressionOrganizer.MethodSubstitutions).Aggregate(stringiFied, (current, keyValue) => current.Replace(keyValue.Key, keyValue.Value));

            // Parsing is tried against the target's single generic argument (skipped when null),
            // then the target type, then the parameter type. The first parse that doesn't throw
            // wins, and null means all of them failed.
            foreach (var type in new Type[] { propertyExpression.Type.GenericTypeArguments.SingleOrDefault(), propertyExpression.Type, expressionRoot.ParameterExpression.Type })
            {
                if (type == null)
                {
                    continue;
                }

                Expression expression;
                try
                {
                    expression = ExpressionParser.Parse(type, stringiFied, _substitutionValues);
                }
                catch
                {
                    continue;
                }

                return expression;
            }

            return null;
        }

        private static string TrimBrackets(string input)
        {
            // Only one outer pair is removed, and only when both ends are brackets: "(a,b)"
            // becomes "a,b".
            return !string.IsNullOrWhiteSpace(input) && input.First() == '(' && input.Last() == ')' ? input.Substring(1, input.Length - 2) : input;
        }
    }
}
