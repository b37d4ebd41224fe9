/*
 * Picks the MethodInfo to call for a method name applied to an expression, given argument
 * expressions that are already built. GetTargetMethod first searches the public methods of the
 * expression's own type, and only when none fits scans every loaded assembly for extension
 * methods, with the expression as first argument. Both paths filter by name and argument count,
 * keep methods the arguments can be converted to, and narrow several candidates by exact type
 * matching. AmbiguousMethodException is thrown when that narrowing does not leave exactly one. For
 * an extension method the returned argument array includes the receiver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DrabeRia.ExpressionHelpers.Serialization.MemberResolution {
    internal class MethodResolver {
        private readonly ExpressionRoot _expressionRoot;
        private readonly Expression _propertyExpression;
        /// <summary>
        /// Not readonly because the extension search replaces it with a copy that has the receiver
        /// in front; after that, this field and the returned finalArguments hold the longer array.
        /// </summary>
        private Expression[] _arguments;
        private readonly string _methodName;

        public MethodResolver( ExpressionRoot expressionRoot , Expression propertyExpression , Expression[] arguments ,
                               string methodName ) {
            _expressionRoot = expressionRoot;
            _propertyExpression = propertyExpression;
            _arguments = arguments;
            _methodName = methodName;
        }

        /// <summary>
        /// isExtension is true only when the type lookup found nothing and the extension lookup
        /// found a method; finalArguments is read after both lookups, so it reflects any receiver
        /// insertion.
        /// </summary>
        public ( MethodInfo methodInfo, Expression[] finalArguments, bool isExtension ) GetTargetMethod() {
            // CheckForSingleMethodCandidate hands back zero or one method or throws, so
            // SingleOrDefault gives null only when no method of the type itself fits.
            var methodInfo = AttemptToResolveTypeMethod().SingleOrDefault();

            bool isNotClassMethod = methodInfo == null;

            // The extension search runs only when the type search found nothing; it throws
            // UnknownMethodException itself if no extension candidate survives the argument check.
            methodInfo ??= AttemptToResovleExtensionMethod().SingleOrDefault();

            isNotClassMethod &= methodInfo != null;

            if ( methodInfo == null ) {
                throw new UnknownMethodException( _methodName , _propertyExpression.Type );
            }

            return ( methodInfo: methodInfo , finalArguments: _arguments , isExtension: isNotClassMethod );
        }

        private IEnumerable<MethodInfo> AttemptToResolveTypeMethod() {
            var methodCandidates = GetMethodCandidates();


            return CheckForSingleMethodCandidate( methodCandidates );
        }

        private IEnumerable<MethodInfo> AttemptToResovleExtensionMethod() {
            var foundMethods = FindExtensionMethodTarget();

            return CheckForSingleMethodCandidate( foundMethods );
        }

        /// <summary>
        /// GetMethods without flags returns public instance and static methods; when two same-count
        /// overloads both accept the arguments, both are kept and go on to ReduceAmbiguousMatch.
        /// </summary>
        private List<MethodInfo> GetMethodCandidates() {
            var methodCandidates = _propertyExpression.Type.GetMethods()
                                                      .Where( x => x.Name == _methodName )
                                                      .Where( x => x.GetParameters().Length == _arguments.Length )
                                                      .Where( x => PatternMatchArguments( _arguments , x ) )
                                                      .ToList();

            return methodCandidates;
        }

        /// <summary>
        /// Zero or one candidate passes through unchanged; with more, only a candidate whose every
        /// parameter type passes TypeMatch for the matching argument is kept, and anything but
        /// exactly one such survivor throws.
        /// </summary>
        private List<MethodInfo> CheckForSingleMethodCandidate( List<MethodInfo> methodCandidates ) {
            if ( methodCandidates.Count <= 1 ) {
                return methodCandidates;
            }

            var singleMethodFromCandidates = ReduceAmbiguousMatch( methodCandidates , _arguments );

            if ( singleMethodFromCandidates == null ) {
                throw new AmbiguousMethodException( _methodName , _propertyExpression.Type );
            }

            return new List<MethodInfo> { singleMethodFromCandidates };
        }

        /// <summary>
        /// Must finish prepending before the candidates are filtered, so that argument counts and
        /// types line up with the extension's this parameter. Example: a call with one argument on
        /// x.Name is searched as a two-argument call, [x.Name, arg].
        /// </summary>
        private List<MethodInfo> FindExtensionMethodTarget() {
            List<Expression> argumentList = _arguments.ToList();
            argumentList.Insert( 0 , _propertyExpression );

            // Each call replaces the field, so a second extension search on the same instance
            // would put the receiver in front again.
            _arguments = argumentList.ToArray();

            var extensionMethodCandidates = GetExtensionMethodCandidates( _propertyExpression , _methodName , _arguments );

            extensionMethodCandidates = extensionMethodCandidates.Where( x => PatternMatchArguments( _arguments , x ) ).ToList();

            if ( !extensionMethodCandidates.Any() ) {
                throw new UnknownMethodException( _methodName , _propertyExpression.Type );
            }

            return CheckForSingleMethodCandidate( extensionMethodCandidates );
        }

        private static bool IsMatchingExtensionMethod( MethodInfo methodInfo , string methodName ,
                                                       Expression[] resovledArguments ) {
            return methodInfo.Name == methodName && methodInfo.IsDefined( typeof( ExtensionAttribute ) , false ) &&
                   methodInfo.GetParameters().Length == resovledArguments.Length;
        }

        /// <summary>
        /// Scans every type in every loaded assembly; when an assembly only partly loads, the types
        /// that did load are still searched. Only sealed top-level types are kept, which covers
        /// static classes, where C# puts extension methods.
        /// </summary>
        private static List<MethodInfo> GetExtensionMethodCandidates( Expression memberExpression , string methodName ,
                                                                      Expression[] arguments ) {
            var result = AppDomain.CurrentDomain.GetAssemblies().SelectMany( x => {
                                                             try {
                                                                 return x.GetTypes();
                                                             } catch ( ReflectionTypeLoadException e ) {
                                                                 try {
                                                                     return e.Types.Where( y => y != null );
                                                                 } catch {
                                                                     return Array.Empty<Type>();
                                                                 }
                                                             } catch {
                                                                 return Array.Empty<Type>();
                                                             }
                                                         } )
                                                         .Where( x => x.IsSealed && !x.IsNested )
                                                         .SelectMany( x => x.GetMethods(
                                                                                    BindingFlags.Public | BindingFlags.Static |
                                                                                    BindingFlags.NonPublic ) )
                                                         .Where( x => IsMatchingExtensionMethod( x , methodName , arguments ) )
                                                         .Select( x => {
                                                             if ( !x.IsGenericMethod ) {
                                                                 return x;
                                                             }

                                                             // A generic extension is closed over the receiver's
                                                             // single generic type argument: Enumerable.Any<T>
                                                             // with a List<int> receiver becomes Any<int>. No
                                                             // generic arguments gives null, two make
                                                             // SingleOrDefault throw, and a method with another
                                                             // number of type parameters makes MakeGenericMethod
                                                             // throw; in each case the open method is kept for
                                                             // PatternMatchArguments to judge.
                                                             try {
                                                                 return x.MakeGenericMethod(
                                                                         memberExpression.Type.GenericTypeArguments
                                                                                         .SingleOrDefault() );
                                                             } catch {
                                                                 return x;
                                                             }
                                                         } )
                                                         .ToList();


            return result;
        }

        /// <summary>
        /// Relies on each candidate having as many parameters as there are arguments, which the
        /// earlier count filters ensure. Example: of two convertible candidates, the one whose
        /// parameter types pass TypeMatch for every argument is returned; if both or neither pass,
        /// the result is null.
        /// </summary>
        private static MethodInfo ReduceAmbiguousMatch( IEnumerable<MethodInfo> methodInfos , Expression[] arguments ) {
            var matchingMethodInfos = methodInfos.Where( x => {
                var argTypes = x.GetParameters().Select( y => y.ParameterType ).ToArray();

                return arguments.Select( ( el , i ) => el.Type.TypeMatch( argTypes[i] ) ).All( y => y );
            } ).ToList();

            return matchingMethodInfos.Count == 1 ? matchingMethodInfos[0] : null;
        }

        /// <summary>
        /// ToList enumerates the conversion result inside the try, so any exception while
        /// converting an argument counts as no match; the converted list is discarded.
        /// </summary>
        private static bool PatternMatchArguments( Expression[] arguments , MethodInfo methodInfo ) {
            try {
                arguments.ChangeArrayType( methodInfo ).ToList();

                return true;
            } catch {
                return false;
            }
        }
    }
}
