using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using DrabeRia.ExpressionHelpers.Serialization;

namespace DrabeRia.ExpressionHelpers.Serialization
{
    /// <summary>
    /// Converts a <see cref="Expression"/> into its String representation.
    /// <example>
    /// <code>ExpressionToStringParser&lt;Car&gt;( x => x.Make == "Ford");</code>
    /// </example>
    /// </summary>
    internal class ExpressionToStringParser
    {
        private readonly Type _forType;

        private readonly LambdaExpression _expression;
        private readonly ParameterExpression _param;
        private string Result;
        private IDictionary<string, string> _constantSubstitutions = new Dictionary<string, string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ExpressionToStringParser"/> class.
        /// </summary>
        /// <param name="expression">The expression.</param>
        public ExpressionToStringParser(Type forType, LambdaExpression expression)
        {

            _forType = forType;

            _expression = expression.SanitizeParameters();
            _expression = new ExpressionTokenLambdaVisitor().VisitAndConvert(_expression, nameof(ExpressionToStringParser));
            _param = _expression.Parameters.SingleOrDefault();
        }

        /// <summary>
        /// Parses this instance into the string representation of the expression.
        /// </summary>
        public string Parse()
        {

            // The body's ToString gives the starting text; later steps rewrite it by plain
            // substring replacement, so every match below depends on the exact ToString format.
            // For x => x.Make == "Ford" this is (x.Make == "Ford") before the prefix is stripped.
            Result = _expression.Body.ToString();
            // Only the first parameter's name is stripped, and any text ending in that name
            // followed by a dot is hit as well, not just the parameter itself.
            Result = Result.Replace(_expression.Parameters.First().Name + ".", "");

            // The outer brackets are dropped only when the text both starts and ends with one;
            // "(a) And (b)" also matches and loses its first and last bracket.
            if (Result.StartsWith("(") && Result.EndsWith(")"))
            {
                Result = Result.Substring(1, Result.Length - 2);
            }

            ProcessExpression(_expression.Body);

            // Constants are swapped word by word after the tree walk, so a constant text that also
            // occurs inside a member name is left untouched.
            ApplyConstantSubstitutions();

            // Operators are renamed last because the replacements above match against the original
            // ToString forms, which still contain == and AndAlso.
            Result = Result.Replace(" == ", " = ").Replace(" AndAlso ", " And ").Replace(" OrElse ", " Or ");

            return Result;
        }

        private void ProcessExpression(Expression toProcess)
        {

            if (toProcess is UnaryExpression castProcess && castProcess.NodeType == ExpressionType.Convert && castProcess.Type.Name == "Nullable`1")
            {
                // Nullable lifts print as Convert(value, Nullable`1); this keeps the inner value
                // text and then walks the operand. Result already had the parameter prefix removed,
                // so the search text is stripped the same way.
                var converted = toProcess.ToString().Replace(_param.Name + ".", "");
                Result = Result.Replace(converted, converted.TrimStartAndEnd("Convert(", ", Nullable`1)")); //Remove casting to nullable type
                ProcessExpression(castProcess.Operand);
            }

            else if (toProcess is BinaryExpression binaryExpression)
            {
                // When a side is the parameter itself, its name becomes "this"; the side texts are
                // cut from the node text by the lengths of Left and Right ToString.
                if (binaryExpression.Left == _param || binaryExpression.Right == _param)
                {
                    var workingString = binaryExpression.ToString().Trim('(', ')');
                    var left = workingString.Substring(0, binaryExpression.Left.ToString().Length);
                    var right = workingString.Substring(workingString.Length - binaryExpression.Right.ToString().Length, binaryExpression.Right.ToString().Length);
                    // The operator is what lies between the two sides, less the separating spaces.
                    var mid = workingString.Substring(left.Length + 1, workingString.Length - left.Length - right.Length - 1).Trim();

                    if (binaryExpression.Left == _param)
                    {
                        left = left.Replace(_param.Name, "this");
                    }

                    if (binaryExpression.Right == _param)
                    {
                        right = right.Replace(_param.Name, "this");
                    }

                    Result = Result.Replace(workingString, left + " " + mid + " " + right);
                }

                ProcessExpression(binaryExpression.Left);
                ProcessExpression(binaryExpression.Right);
            }

            else if (toProcess is MethodCallExpression methodExpression)
            {
                //Replace instances of x.Parameter1.Something with this.Something in Method Calls. 
                if (methodExpression.Object == _param)
                {
                    // Result already had the parameter prefix removed, so the search text must be
                    // removed the same way before "this." is put in.
                    var previous = methodExpression.ToString().Replace(_param.Name + ".", "");
                    Result = Result.Replace(previous, methodExpression.ToString().Replace(_param.Name + ".", "this."));
                }

                foreach (var arg in methodExpression.Arguments)
                {
                    ProcessExpression(arg);
                }

                try
                {
                    // Convert Method calls that resolve to strings into constants. 
                    // float.Parse is not supported for serialization but method returns a constant. Should be safe. 
                    var val = Expression.Lambda(methodExpression).Compile().DynamicInvoke();
                    Result = Result.Replace(methodExpression.ToString(), $"'{val.ToString().Trim('"').Replace("'", "''")}'");
                }
                catch
                {
                    // ignored
                }
            }
            else if (toProcess is ConstantExpression c)
            {
                // Null constants are never queued, so they stay as the word null; duplicates are
                // skipped because Dictionary.Add throws on a repeated key.
                if (c.Value != null && !_constantSubstitutions.ContainsKey(c.ToString()))
                {
                    _constantSubstitutions.Add(c.ToString(), $"'{c.ToString().Trim('"').Replace("'", "''")}'");
                }
            }
            else if (toProcess is MemberExpression memberExpression && TryGetObjectFromMemberExpression(memberExpression, out var methodResult))
            {
                // Captured values become quoted text with each quote doubled, and a null result
                // becomes the bare word null.
                Result = Result.Replace(toProcess.ToString(), methodResult == null ? "null" : $"'{methodResult.ToString().Trim('"').Replace("'", "''")}'");
            }
            else if (toProcess is LambdaExpression lambda)
            {
                // Nested expressions within collection query operators. For example [c.Variants.Any(v => v.DisablePriceUpload)]
                var subparser = new ExpressionToStringParser(lambda.Parameters.SingleOrDefault()?.Type, lambda);
                var parsedSubExpression = subparser.Parse();
                Result = Result.Replace(lambda.ToString(), parsedSubExpression);
            }
        }

        private void ApplyConstantSubstitutions()
        {
            // Each word that equals a queued constant text becomes its quoted form, and the words
            // are joined back with no separator.
            var answerMatrix = Result.BreakExpressionIntoWords().Select(x => _constantSubstitutions.ContainsKey(x) ? _constantSubstitutions[x] : x);
            Result = string.Join("", answerMatrix);
            // The queue is cleared so that a later Parse call starts with no entries.
            _constantSubstitutions.Clear();
        }

        private bool TryGetObjectFromMemberExpression(MemberExpression memberExpression, out object result)
        {
            result = null;
            // Members not directly on a constant, such as chains off a closure, are evaluated by
            // compiling them; this throws when the chain reaches the lambda parameter.
            if (!(memberExpression.Expression is ConstantExpression))
            {
                try
                {
                    result = Expression.Lambda(memberExpression).Compile().DynamicInvoke();
                    return true;
                }
                catch
                {
                    // Members bound to parameters cannot be evaluated here. 
                }
            }

            // Members of the model type itself are left as text, since they are filter fields, not
            // values.
            if (memberExpression.Expression.Type == _forType)
            {
                return false;
            }

            var constantExpression = memberExpression.Expression as ConstantExpression;
            var val = constantExpression?.Value;
            if (val == null)
            {
                return false;
            }

            (result, var valid) = memberExpression.Member.MemberType switch
            {
                MemberTypes.Field => ((memberExpression.Member as FieldInfo)?.GetValue(val), true),
                MemberTypes.Property => ((memberExpression.Member as PropertyInfo)?.GetValue(val), true),
                _ => ((object)null, false)
            };

            return valid;
        }
    }
}
