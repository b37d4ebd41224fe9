/*
 * Exception that carries an unrecognised equality or operator text, appended to a fixed message.
 */
using System;
using System.Linq.Expressions;

namespace DrabeRia.ExpressionHelpers.Serialization {
    internal class UnknownEqualityExpressionException : Exception {
        public UnknownEqualityExpressionException( String equality ) :
                base( "Proviced equality is not known " + equality ) {
        }
    }
}
