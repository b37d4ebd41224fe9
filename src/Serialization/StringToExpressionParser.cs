/*
 * Turns a text predicate into a lambda over one parameter x of the given type, and a dotted member
 * path into a selector lambda. Predicate parsing walks the organizer's substituted string one
 * fragment at a time: an optional and/or connector, then a parenthesised group parsed recursively
 * with the same parameter, otherwise a three-token comparison, otherwise a backtick method token.
 * Each fragment is joined to the result so far from left to right. Tokens wrapped in $ are
 * replaced by expressions from the substitution dictionary before a comparison is built. Selector
 * parsing reads the path segment by segment and puts everything after a segment ending in ? inside
 * a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DrabeRia.ExpressionHelpers.Internal;
using DrabeRia.ExpressionHelpers.Serialization.MemberResolution;

namespace DrabeRia.ExpressionHelpers.Serialization {
    internal class StringToExpressionParser {
        private readonly Type _forType;
        private readonly string _predicate;
        /// <summary>
        /// Keys are the names inside $...$ tokens; the dictionary is also handed to the method and
        /// binary builders.
        /// </summary>
        private readonly Dictionary<string , Expression> _substitutionValues;

        public StringToExpressionParser( Type forType ,
                                         string predicate ,
                                         Dictionary<string , Expression> substitutionValues ) {
            _forType = forType;
            _predicate = predicate;
            _substitutionValues = substitutionValues;
        }

        public LambdaExpression ParseUntyped() {
            // The parameter is created once here and reused by every bracket group, so all
            // fragments refer to the same x.
            var expressionRoot = new ExpressionRoot() {
                                                              ParameterExpression = Expression.Parameter( _forType , "x" ) , ExpressionOrganizer = new ExpressionOrganizer( _predicate ) ,
                                                      };

            return CreateExpression( expressionRoot );
        }

        /// <summary>
        /// CurrentBuilder wraps the rest of the path so that each "?" segment can guard everything
        /// after it, while CurrentExpression is the member access built so far.
        /// </summary>
        private record NullablePropertyBuilder( Func<Func<Expression , Expression> , Expression> CurrentBuilder ,
                                                Expression CurrentExpression );

        public LambdaExpression ParsePropertySelectorUntyped() {
            var parameterExpression = Expression.Parameter( _forType , "x" );

            // Splits on '.' only, so a guarded step is written as a segment ending in ?;
            // Address?.City gives Address? and City.
            IEnumerable<string> splitByDots = _predicate.Split( '.' );

            // The seed applies the continuation straight to the parameter, so the first segment
            // reads a member of x with no guard around it.
            var lazy = new NullablePropertyBuilder( CurrentBuilder: next => next( parameterExpression ) , CurrentExpression: parameterExpression );

            // Worked example, A?.B?.C: after A? CurrentExpression is x.A; after B? it is e = x.A
            // == null ? null : x.A.B; C then yields e == null ? null : e.C, which becomes the
            // selector body.
            NullablePropertyBuilder aggregatedPropertyBuilder = splitByDots.Aggregate( lazy , ProcessPropertySection );

            // CurrentExpression is the last member read inside the guards of the "?" segments
            // before it, so the selector gives null where one of them is null.
            var selectorExpression = Expression.Lambda( aggregatedPropertyBuilder.CurrentExpression , parameterExpression );

            return selectorExpression;
        }

        private NullablePropertyBuilder ProcessPropertySection( NullablePropertyBuilder builder , string current ) {
            // TrimEnd removes every trailing ?, while the guard test below checks only the last
            // character.
            string propertyOrFieldName = current.TrimEnd( '?' );

            // Building with a continuation that only reads the member gives the whole guarded path
            // up to and including this segment.
            Expression propertyOrField =
                    builder.CurrentBuilder( previous => Expression.PropertyOrField( previous , propertyOrFieldName ) );

            // A plain member keeps the guards before it, so the members after it are read inside
            // them too.
            if ( !current.EndsWith( "?" ) ) {
                return new NullablePropertyBuilder( CurrentBuilder: next => builder.CurrentBuilder( previous => next( Expression.PropertyOrField( previous , propertyOrFieldName ) ) ) ,
                                                    CurrentExpression: propertyOrField );
            }

            // TypeAs needs a type that can hold null, so a ? segment naming a non-nullable
            // value-type member throws here.
            UnaryExpression nullConstant = Expression.TypeAs( Expression.Constant( null ) , propertyOrField.Type );

            // Unlike the plain case, this builder starts from the finished propertyOrField instead
            // of calling the previous builder again, so the earlier guards sit inside the tested
            // value and the new test is outermost.
            return new NullablePropertyBuilder( CurrentBuilder: next => {
                                                    Expression expressionBody = next( propertyOrField );

                                                    // A non-nullable value-type body is lifted to its
                                                    // nullable type, as ?. does, so that TypeAs can
                                                    // make its null.
                                                    if ( expressionBody.Type.IsValueType && Nullable.GetUnderlyingType( expressionBody.Type ) == null ) {
                                                        expressionBody = Expression.Convert( expressionBody , typeof( Nullable<> ).MakeGenericType( expressionBody.Type ) );
                                                    }

                                                    // The null branch is cast to the body's type so that
                                                    // both arms of Condition share one type.
                                                    Expression conditionalExpression =
                                                            Expression.Condition( Expression.Equal( propertyOrField , nullConstant ) ,
                                                                                  Expression.TypeAs( Expression.Constant( null ) , expressionBody.Type ) ,
                                                                                  expressionBody );

                                                    return conditionalExpression;
                                                } ,
                                                CurrentExpression: propertyOrField );
        }


        private LambdaExpression CreateExpression( ExpressionRoot expressionRoot ) {
            // A null substituted string is treated as empty; with nothing parsed, baseExpression
            // stays null and Expression.Lambda then throws ArgumentNullException.
            string baseSubstituted = expressionRoot.ExpressionOrganizer.SubstitutedExpressionString ?? "";

            Expression baseExpression = null;

            // Each pass consumes one fragment. Example: comparisons p, q and r written as p or q
            // and r give AndAlso(OrElse(p, q), r), because connectors group strictly left to right
            // and and does not bind tighter.
            while ( baseSubstituted != "" ) {
                string currentRun = baseSubstituted;

                (BinaryConditionType? leftConditional, string afterConditional) = CheckLeftConditional( baseSubstituted );
                baseSubstituted = afterConditional;

                (Expression bracketsExpression, string afterBrackets) = CheckBrackets( baseSubstituted , expressionRoot );
                baseSubstituted = afterBrackets;

                // The comparison is tried before the method check, so a backtick token followed by
                // an operator and a value becomes the left side of a comparison; CheckMethod only
                // gets one that stands alone, such as before and/or or at the end.
                if ( bracketsExpression == null ) {
                    (Expression binaryExpression, string afterBinary) = CreateBinary( baseSubstituted , expressionRoot );
                    bracketsExpression = binaryExpression;
                    baseSubstituted = afterBinary;
                }

                if ( bracketsExpression == null ) {
                    (Expression methodExpression, string afterMethod) = CheckMethod( baseSubstituted , expressionRoot );
                    bracketsExpression = methodExpression;
                    baseSubstituted = afterMethod;
                }

                baseExpression = Combine( baseExpression , bracketsExpression , leftConditional );

                // Progress is judged over the whole pass, so a pass that consumes nothing throws
                // instead of looping forever.
                if ( currentRun == baseSubstituted ) {
                    throw new InvalidOperationException( "Loop detected in expression parsing" );
                }
            }

            // A bracket group comes back as a LambdaExpression, which Combine unwraps, also when it
            // is the first or only fragment.
            LambdaExpression bracketedExpression = Expression.Lambda( baseExpression ,
                                                                      new[] { (ParameterExpression)expressionRoot.ParameterExpression } );

            return bracketedExpression;
        }


        private static
                (BinaryConditionType? conditionType, string leftOverString) CheckLeftConditional( string toProcess ) {
            // Parsing ignores case, so and, And and AND all count; a token that does not parse
            // leaves the input as it was.
            string conditionalTest = StringExtensions.SplitAndGetFirst( toProcess );

            if ( !Enum.TryParse( conditionalTest , true , out BinaryConditionType parsedConditional ) ) {
                return (conditionType: null , leftOverString: toProcess);
            }

            string leftOver = toProcess.TakeFromStart( conditionalTest );

            return (conditionType: parsedConditional , leftOverString: leftOver);
        }

        private (Expression expression, string remainingString) CheckBrackets( string toProcess ,
                                                                               ExpressionRoot expressionRoot ) {
            // A leading ( with a ) anywhere after it is taken as a group; FindClosingBracket then
            // picks the ) that balances it.
            if ( !toProcess.StartsWith( "(" ) || !toProcess.Contains( ")" ) ) {
                return (expression: null , remainingString: toProcess);
            }

            int indexOfClosingBracket = FindClosingBracket( toProcess );

            // Example: for (p and (q)) or r the closing index is 10, the inner text is p and (q),
            // and or r is left for the next pass.
            string withinBracketString = toProcess.Substring( 1 , indexOfClosingBracket - 1 );

            // The nested root shares the outer parameter, so Combine can splice the group's lambda
            // body into the outer expression; its organizer is derived from the inner text.
            var bracketedExpression = CreateExpression( new ExpressionRoot {
                                                                                   ParameterExpression = expressionRoot.ParameterExpression ,
                                                                                   ExpressionOrganizer =
                                                                                           expressionRoot
                                                                                                  .ExpressionOrganizer
                                                                                                  .CreateFromSubString( withinBracketString ) ,
                                                                           } );

            toProcess = toProcess.TakeFromStart( "(" + withinBracketString + ")" );

            return (expression: bracketedExpression , remainingString: toProcess);
        }

        /// <summary>
        /// Counts depth from 1 for the opening bracket and scans forward, returning the index of
        /// the ) that brings depth to 0; input without a leading ( gives 0. Expects the brackets to
        /// balance within the string.
        /// </summary>
        private static int FindClosingBracket( string bracketString ) {
            if ( !bracketString.StartsWith( "(" ) ) {
                return 0;
            }

            int bracketCount = 1;
            int index = 0;
            // index++ runs in the condition, so the first character checked is at index 1, just
            // after the opening bracket.
            while ( bracketCount != 0 && index++ < bracketString.Length ) {
                if ( bracketString[index] == '(' ) {
                    bracketCount++;
                } else if ( bracketString[index] == ')' ) {
                    bracketCount--;
                }
            }

            return index;
        }

        private (Expression methodExpression, string remainingString) CheckMethod( string toProcess ,
                                                                                   ExpressionRoot expressionRoot ) {
            // A backtick-wrapped token is the placeholder form whose inner name
            // MemberChecks.CheckIsMethod looks up in the organizer's MethodSubstitutions; the
            // whole call is built from that one token.
            string firstToken = StringExtensions.SplitAndGetFirst( toProcess );

            if ( !firstToken.StartsWith( "`" ) || !firstToken.EndsWith( "`" ) ) {
                return (methodExpression: null , remainingString: toProcess);
            }

            toProcess = toProcess.TakeFromStart( firstToken );

            Expression methodExpression = new MethodCallExpressionBuilder( expressionRoot , firstToken , _substitutionValues ).Create();

            return (methodExpression: methodExpression , remainingString: toProcess);
        }

        /// <summary>
        /// Reads exactly three tokens, left side, operator and right side; tokens Age, &gt;, 18
        /// give prefix Age, operator &gt; and constant 18, and the rest is returned for the next
        /// pass.
        /// </summary>
        private (Expression binaryExpression, string leftOverString) CreateBinary( string toProcess ,
                                                                                   ExpressionRoot expressionRoot ) {
            string safeToProcess = toProcess ?? "";
            string expressionPrefix = StringExtensions.SplitAndGetFirst( safeToProcess );

            safeToProcess = safeToProcess.TakeFromStart( expressionPrefix );

            string equalityTest = StringExtensions.SplitAndGetFirst( safeToProcess );
            safeToProcess = safeToProcess.TakeFromStart( equalityTest );

            string constant = StringExtensions.SplitAndGetFirst( safeToProcess );
            safeToProcess = safeToProcess.TakeFromStart( constant );

            // If any of the three tokens is missing, or the middle one is and/or, the original
            // string is returned untouched so the method check can try it.
            if ( string.IsNullOrWhiteSpace( expressionPrefix ) || string.IsNullOrWhiteSpace( equalityTest ) ||
                 string.IsNullOrWhiteSpace( constant ) || CheckLeftConditional( equalityTest ).conditionType != null ) {
                return (binaryExpression: null , leftOverString: toProcess);
            }

            // Only the left and right sides can be $ substitutions; the operator token goes to the
            // builder as plain text.
            Either<Expression , string> resolvedPrefix = ProcessSubstitution( expressionPrefix );
            Either<Expression , string> resolvedConstant = ProcessSubstitution( constant );

            var binaryExpressionBuilder = new BinaryExpressionBuilder( expressionRoot , resolvedPrefix , equalityTest , resolvedConstant ,
                                                                       _substitutionValues );

            var binaryExpression = binaryExpressionBuilder.Create();

            return (binaryExpression: binaryExpression , leftOverString: safeToProcess);
        }

        /// <summary>
        /// A token is substituted only if it starts and ends with $, contains no other $, and its
        /// inner name is a key; $age$ looks up age. Any other token, including an unknown $name$,
        /// is passed on as raw text.
        /// </summary>
        private Either<Expression , string> ProcessSubstitution( string token ) {
            if ( !token.StartsWith( "$" ) ||
                 !token.EndsWith( "$" ) ||
                 token.Count( c => c == '$' ) != 2 ||
                 !_substitutionValues.TryGetValue( token.Trim( "$".ToArray() ) , out Expression value ) ) {
                return new Either<Expression , string>( token );
            }

            return new Either<Expression , string>( value );
        }

        /// <summary>
        /// The first fragment has no left operand and is returned unwrapped; after that, a missing
        /// or unknown connector throws.
        /// </summary>
        private static Expression Combine( Expression baseExpression ,
                                           Expression toAppend ,
                                           BinaryConditionType? leftConditional ) {
            if ( baseExpression == null ) {
                return ReducePossibleLambda( toAppend );
            }

            // And maps to AndAlso and Or to OrElse, so the right side is evaluated only when the
            // left does not already decide the result.
            Expression returnValue = leftConditional switch {
                                            BinaryConditionType.And => Expression.AndAlso( ReducePossibleLambda( baseExpression ) ,
                                                                                           ReducePossibleLambda( toAppend ) ) ,
                                            BinaryConditionType.Or  => Expression.OrElse( ReducePossibleLambda( baseExpression ) ,
                                                                                          ReducePossibleLambda( toAppend ) ) ,
                                            _ => throw new ArgumentException( $"Unknown {nameof( BinaryConditionType )}: {leftConditional}" ) ,
                                    };

            static Expression ReducePossibleLambda( Expression input ) {
                if ( input is LambdaExpression lambda ) {
                    return lambda.Body;
                }

                return input;
            }

            return returnValue;
        }
    }
}
