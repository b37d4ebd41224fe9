/*
 * Exception whose message lists the null field names, joined by comma and space, after a fixed
 * prefix.
 */
using System;
using System.Collections.Generic;

namespace DrabeRia.ExpressionHelpers.NullHandling {
    public class NullArgumentsException : Exception {
        public NullArgumentsException( IEnumerable<string> nullFields ) : base(
                    "The following fields are null, unable to continue: " + string.Join( ", " , nullFields ) ) { }
    }
}
