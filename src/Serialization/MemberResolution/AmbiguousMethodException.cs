/*
 * Exception that MethodResolver throws when several candidate methods remain after narrowing by
 * type; the message names the method and the type's short name.
 */
using System;

namespace DrabeRia.ExpressionHelpers.Serialization.MemberResolution {
    internal class AmbiguousMethodException : Exception {
        public AmbiguousMethodException( string method ,
                                         Type type ) : base( "Multiple methods have been matched for " + method +
                                                             " on " + type.Name ) {
        }
    }
}
