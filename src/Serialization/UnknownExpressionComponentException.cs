/*
 * Exception naming an expression component that could not be handled, shown in single quotes in
 * its message.
 */
using System;
using System.Linq.Expressions;

namespace DrabeRia.ExpressionHelpers.Serialization {
    internal class UnknownExpressionComponentException : Exception {
        public UnknownExpressionComponentException( string expressionComponent ) : base( "Unknown expression component '" +
                                                                                         expressionComponent + "'" ) {
        }
    }
}
