/*
 * Evaluates caller-supplied lambdas and throws a NullArgumentsException if any of them produces
 * null or a condition that is not true. The exception lists a name derived from the body of each
 * failing lambda. TryInvoke turns any exception thrown during evaluation into default, so a lambda
 * that throws counts as failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace DrabeRia.ExpressionHelpers.NullHandling
{
    public static class NullCheck
    {
        public static void Verify(params Expression<Func<object>>[] parameters ) 
        {
            // E.g. Verify(() => a, () => b) with only b null throws with the single name "b",
            // taken from the closure field the lambda reads.
            ThrowFor(parameters.Where(x=>TryInvoke(x)==null).ToList());
        }

        public static void VerifyConditions(params Expression<Func<bool?>>[] validationExpressions)
        {
            // A condition that yields null or throws counts as failed, the same as false.
            ThrowFor(validationExpressions.Where(x=>!TryInvoke(x).GetValueOrDefault()).ToList());
        }

        private static T TryInvoke<T>(Expression<Func<T>> expression)
        {
            try
            {
                return (T)expression.Compile().DynamicInvoke();
            }
            catch
            {
                return default;
            }
        }

        private static void ThrowFor<T>(IReadOnlyCollection<Expression<Func<T>>> failedParameters)
        {
            if (!failedParameters.Any())
                return;
            IEnumerable<string> names = failedParameters.Select(ResolveName);
            throw new NullArgumentsException(names);
        }

        private static string ResolveName(Expression expression)
        {
            string name;
            switch (expression)
            {
                case LambdaExpression lambdaExpression:
                    name = ResolveName(lambdaExpression.Body);
                    break;
                // Returning a value type through Func<object> wraps the body in a Convert, which
                // is stripped here to reach the member.
                case UnaryExpression { NodeType: ExpressionType.Convert } unaryExpression:
                    name = ResolveName(unaryExpression.Operand);
                    break;
                case MemberExpression memberExpression:
                    name = memberExpression.Member.Name;
                    break;
                // A constant has no member name, so its type name stands in.
                case ConstantExpression constantExpression:
                    name = constantExpression.Type.Name;
                    break;
                // For a comparison such as x != null, the non-constant side names the condition.
                // When both sides or neither side are constant, no case matches and the default
                // throws.
                case BinaryExpression { Left: ConstantExpression, Right : not ConstantExpression } binaryExpression:
                    name = ResolveName(binaryExpression.Right);
                    break;
                case BinaryExpression { Right : ConstantExpression, Left: not ConstantExpression } binaryExpression:
                    name = ResolveName(binaryExpression.Left);
                    break;
                case MethodCallExpression methodCallExpression:
                    name = methodCallExpression.Method.Name;
                    break;
                default:
                    throw new Exception($"Unable to resolve the name of member from {expression.Type.Name}");
            }
            return name;
        }
    }
}
