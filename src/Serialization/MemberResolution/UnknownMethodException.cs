/*
 * Exception that MethodResolver throws when neither the type's public methods nor any extension
 * method fits the name and arguments.
 */
using System;
using System.Linq.Expressions;

namespace DrabeRia.ExpressionHelpers.Serialization.MemberResolution {
    internal class UnknownMethodException : Exception {
        public UnknownMethodException( String method , Type type ) : base( "Unknown method " + method + " for type " +
                                                                           type.Name ) {
        }
    }
}
