/*
 * Two reflection checks used in member resolution: whether a token is a backtick-wrapped method
 * placeholder known to the organizer, and whether a type has a member with a given name.
 */
using System.Linq;

namespace DrabeRia.ExpressionHelpers.Serialization.MemberResolution {
    internal static class MemberChecks {
        public static bool CheckIsMethod( string value , ExpressionOrganizer expressionOrganizer ) {
            return value.StartsWith( "`" ) && value.EndsWith( "`" ) &&
                   expressionOrganizer.MethodSubstitutions.TryGetValue( value.Trim( '`' ) , out _ );
        }

        /// <summary>
        /// Matches any member kind, such as methods and fields as well as properties, static or
        /// instance, public or not, by exact case-sensitive name.
        /// </summary>
        public static bool CheckIsMemberProperty( this string value , System.Type forType ) {
            return forType.GetMembers( System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic |
                                       System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static )
                          .Any( x => x.Name == value );
        }
    }
}
