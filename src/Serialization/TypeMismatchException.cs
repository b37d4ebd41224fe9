/*
 * Exception reporting that one type could not be converted to another, using both types' short
 * names.
 */
using System;
using System.Linq.Expressions;

namespace DrabeRia.ExpressionHelpers.Serialization {
    internal class TypeMismatchException : Exception {
        public TypeMismatchException( Type left , Type right ) : base( left.Name + " failed to convert to " + right.Name ) {
        }
    }
}
