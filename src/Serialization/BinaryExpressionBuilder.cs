/*
 * Builds one comparison BinaryExpression from two operands and an operator string. An operand is
 * either an Expression that is already built and used as is, or text that
 * ExpressionLiteralPathBreakdown.StepPath resolves against the root parameter and the substitution
 * values. If exactly one side is a constant, it is then converted to the type of the other side. A
 * non-constant side whose type is Nullable<T> is unwrapped through .Value behind a HasValue guard.
 * Create runs these steps in this order.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using DrabeRia.ExpressionHelpers.Internal;
using System.Reflection;

namespace DrabeRia.ExpressionHelpers.Serialization {
    internal class BinaryExpressionBuilder {
        private readonly ExpressionRoot _expressionRoot;
        private readonly Either<Expression, string> _left;
        private readonly string _equality;
        private readonly Either<Expression, string> _right;

        /// <summary>
        /// Passed unchanged into StepPath whenever a text operand is resolved.
        /// </summary>
        private readonly Dictionary<string, Expression> _substitutionValues;

        public BinaryExpressionBuilder(ExpressionRoot expressionRoot, Either<Expression, string> left, String equality, Either<Expression, string> right, Dictionary<string, Expression> substitutionValues) {
            _expressionRoot = expressionRoot;
            _left = left;
            _equality = equality;
            _right = right;

            _substitutionValues = substitutionValues;
        }

        public BinaryExpression Create() {
            // Operands that are already Expressions are marked non-nullable, so they never get a
            // HasValue guard. Only text operands that resolve to something other than a constant
            // are marked.
            var(leftIsNullable, newLeft) = _left.Map(x => (false, x), x => GetConstantOrPropertyExpression(x) );
            var (rightIsNullable, newRight) = _right.Map( x => (false, x), x => GetConstantOrPropertyExpression(x));

            (newLeft, newRight) = SetFromTypes(newLeft, newRight);

            var result = CreateComparisonExpression(leftIsNullable, newLeft, rightIsNullable, newRight, GetComparisonExpression(_equality));

            return result;
        }

        private static BinaryExpression CreateComparisonExpression(bool leftIsNullable, Expression leftExpression, bool rightIsNullable, Expression rightExpression, CompareExpression comparisonExpression) {
            Expression nullLeft = null;
            Expression nullRight = null;

            Expression nullCheckLeft = null;
            Expression nullCheckRight = null;

            // A guard is added only when the side is marked, its type really is Nullable<T>, and
            // the other side is not a null constant. For Age = null, the int? operand is kept as
            // it is, so the lifted == null comparison still works.
            if (leftIsNullable && leftExpression.Type != leftExpression.Type.ResovleNullable() && !IsNullExpression(rightExpression)) {
                nullCheckLeft = Expression.Property(leftExpression, nameof(Nullable<int>.HasValue));
                nullLeft = Expression.Equal(nullCheckLeft, Expression.Constant(true));

                leftExpression = Expression.Property(leftExpression, nameof(Nullable<int>.Value));
            }

            if (rightIsNullable && rightExpression.Type != rightExpression.Type.ResovleNullable() && !IsNullExpression(leftExpression)) {
                nullCheckRight = Expression.Property(rightExpression, nameof(Nullable<int>.HasValue));
                nullRight = Expression.Equal(nullCheckRight, Expression.Constant(true));

                rightExpression = Expression.Property(rightExpression, nameof(Nullable<int>.Value));
            }

            var comparisonEquals = comparisonExpression(leftExpression, rightExpression);

            if (nullLeft == null && nullRight == null) {
                return comparisonEquals;
            }

            // With a guard on one side only, the result is HasValue && comparison. For example,
            // Age > 3 is false when Age has no value, and when compiled, .Value is not read.
            if(nullLeft == null || nullRight == null) {
                return Expression.AndAlso(nullLeft ?? nullRight, comparisonEquals);
            }

            // When a side lacks a value, the operator lifted over the two nullable sides gives the
            // answer, as in C#: = holds when both lack one, != when only one does, an ordering never.
            var eitherIsNull = Expression.AndAlso(
                    Expression.Not(Expression.AndAlso(nullLeft, nullRight)),
                    comparisonExpression(((MemberExpression)nullCheckLeft).Expression, ((MemberExpression)nullCheckRight).Expression)
                );

            // This branch covers the case where both sides hold values and the comparison of the
            // unwrapped values decides the result.
            var bothAreNotNull = Expression.AndAlso(
                Expression.AndAlso(nullLeft, nullRight),
                comparisonEquals
            );

            // Exactly one of the two branches can hold, so OrElse combines the lifted result with
            // the unwrapped one.
            return Expression.OrElse(eitherIsNull, bothAreNotNull);
        }

        /// <summary>
        /// Only a ConstantExpression whose value is null counts here. A property that turns out to
        /// be null at run time does not.
        /// </summary>
        private static bool IsNullExpression(Expression expression) {
            return expression is ConstantExpression constant && constant.Value == null;
        }


        /// <summary>
        /// Any non-constant result, such as a property path, is marked as possibly nullable.
        /// Whether its type really is Nullable&lt;T&gt; is checked later in
        /// CreateComparisonExpression.
        /// </summary>
        private (bool isNullable, Expression expression) GetConstantOrPropertyExpression(string value) {
            var result = ExpressionLiteralPathBreakdown.StepPath(_expressionRoot, _substitutionValues, _expressionRoot.ParameterExpression, value);

            if (!(result is ConstantExpression))
                return (true, result);

            return (false, result);
        }

        /// <summary>
        /// When both sides or neither side are constants, they are returned unchanged. Otherwise
        /// the constant is rebuilt as the other side's type, and it stays on its original side. A
        /// non-null value is converted to the underlying type, for example "5" against int? becomes
        /// 5 as an int. A null constant becomes the default of the full target type: null for int?,
        /// 0 for int.
        /// </summary>
        private static (Expression left, Expression right) SetFromTypes(Expression left, Expression right) {
            ConstantExpression constant = null;
            Expression toSetAgainst = null;
            var leftIsConstant = true;

            if (left is ConstantExpression leftConstant) {
                constant = leftConstant;
                toSetAgainst = right;
            } else if (right is ConstantExpression rightConstant) {
                constant = rightConstant;
                toSetAgainst = left;
                leftIsConstant = false;
            }

            if (constant == null || toSetAgainst is ConstantExpression)
                return (left, right);

            Expression newExpression = null;

            try {
                if(constant.Value != null)
                    newExpression = Expression.Constant(Convert.ChangeType(constant.Value, toSetAgainst.Type.ResovleNullable()));
                else
                    newExpression = Expression.Constant(GetDefaultForType(toSetAgainst.Type), toSetAgainst.Type);
            } catch {
                // Any conversion failure, for example the text "abc" against an int property, is
                // reported as TypeMismatchException carrying both types.
                throw new TypeMismatchException(constant.Type, toSetAgainst.Type);
            }

            if (!leftIsConstant)
                return (toSetAgainst, newExpression);

            return (newExpression, toSetAgainst);
        }

        /// <summary>
        /// Gets default(T) for a Type only known at run time by invoking GetDefault&lt;T&gt;
        /// through reflection. The lookup is by name, and it is static and non-public, so renaming
        /// GetDefault or changing its binding breaks this call.
        /// </summary>
        private static object GetDefaultForType(Type type) {
            return typeof(BinaryExpressionBuilder).GetMethod(nameof(GetDefault), BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(type)
                                       .Invoke(null, Array.Empty<object>());
        }

        /// <summary>
        /// This matches the signature of the Expression.Equal, NotEqual, GreaterThan, LessThan,
        /// GreaterThanOrEqual and LessThanOrEqual method groups, so they can be returned directly.
        /// </summary>
        private delegate BinaryExpression CompareExpression(Expression left, Expression right);

        private static T GetDefault<T>() {
            return default;
        }

        /// <summary>
        /// Only these six exact strings are accepted. Anything else, such as "==" or an operator
        /// with surrounding spaces, throws UnknownEqualityExpressionException.
        /// </summary>
        private static CompareExpression GetComparisonExpression(string equality) {
            switch (equality) {
                case "=":
                    return Expression.Equal;
                case "!=":
                    return Expression.NotEqual;
                case ">":
                    return Expression.GreaterThan;
                case "<":
                    return Expression.LessThan;
                case ">=":
                    return Expression.GreaterThanOrEqual;
                case "<=":
                    return Expression.LessThanOrEqual;
                default:
                    throw new UnknownEqualityExpressionException(equality);
            }
        }
    }
}
