using System;
using System.Linq;
using System.Collections;
using System.Linq.Expressions;
using System.Collections.Generic;
using DrabeRia.ExpressionHelpers.Serialization;

namespace DrabeRia.ExpressionHelpers {
    static class TypeExtensions {
        public static Type ResovleNullable(this Type type) {
            // Compares by name only, so any generic type named like Nullable`1 is unwrapped to its
            // first argument.
            return type.Name != typeof(Nullable<>).Name ? type : type.GenericTypeArguments.First();
        }

        public static bool TypeMatch(this Type left, Type right){
            return left == right || left.IsInstanceOfType(right) || left.GetInterfaces().Contains(right);
        }

        public static IEnumerable<Expression> ChangeArrayType(this Expression[] arguments, System.Reflection.MethodInfo methodInfo ) {
            // Arity must match exactly; optional and params parameters are not expanded.
            if (arguments.Length != methodInfo.GetParameters().Length)
                throw new ArgumentException();

            // Nullable parameters are unwrapped so constants convert to the underlying type, e.g.
            // int? becomes int.
            var methodParameters = methodInfo.GetParameters().Select(x => ResovleNullable(x.ParameterType)).ToArray();

            return arguments.Select((x, i) => {
                //We have to do the constant extraction now because expressions can be flexable with some types
                // Only convertible values are changed; null and other values are kept as they are.
                // Each is typed as the declared parameter, which throws when it does not fit.
                if (x is ConstantExpression constant) {
                    return Expression.Constant(

                        constant.Value is IConvertible ? Convert.ChangeType(constant.Value, methodParameters[i]) : constant.Value,
                        methodInfo.GetParameters().ElementAt(i).ParameterType
                    );
                }

                // Compared against both the unwrapped and the declared type so a nullable argument
                // still matches a nullable parameter.
                if (x.Type == methodParameters[i] || x.Type == methodInfo.GetParameters().ElementAt(i).ParameterType || methodParameters[i].IsAssignableFrom(x.Type)) {
                    return x;
                }

                //This is for string[] => IEnumerable<string>
                if (TryMatchEnumerableParameter(methodParameters[i], x))
                    return x;

                //This is for a lambda that is passed on as an expression tree.
                if (TryMatchExpressionParameter(methodParameters[i], x, out var match))
                    return match;

                // Thrown lazily, only when the returned sequence is enumerated.
                throw new TypeMismatchException(x.Type, methodParameters[i]);
            });
        }

        private static bool TryMatchEnumerableParameter(Type methodParameter, Expression argument) {
            // String is excluded because it is itself IEnumerable of char.
            return methodParameter != typeof(string)
                && methodParameter.GetInterfaces().Contains(typeof(IEnumerable))
                && argument.Type.GetInterfaces().Contains(typeof(IEnumerable));
        }

        private static bool TryMatchExpressionParameter(Type methodParameter, Expression argument, out Expression match) {
            // A lambda fits an Expression<TDelegate> parameter, which Expression.Call quotes.
            match = argument is LambdaExpression lambda && methodParameter.IsInstanceOfType(lambda) ? lambda : null;

            return match != null;
        }
    }
}
