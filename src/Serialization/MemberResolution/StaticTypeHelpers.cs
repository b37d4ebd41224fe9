/*
 * Finds a loaded type from the first dot-separated segment of a name, returning null when no
 * loaded type matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace DrabeRia.ExpressionHelpers.Serialization.MemberResolution {
    internal static class StaticTypeHelpers {
        public static Type TryFindMatchingTypeByName( string name ) {
            // clear off deep objects
            name = name.Split( '.' )[0];

            // Assemblies are searched in reverse of the order GetAssemblies returns, and the first
            // hit wins in both passes.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Reverse();
            // Assembly.GetType expects a namespace-qualified name, so this finds only types
            // outside any namespace; DateTime.Now becomes DateTime and falls to the short-name
            // scan below.
            var foundType = assemblies.Select( x => x.GetType( name ) ).FirstOrDefault( x => x != null );

            if ( foundType != null ) {
                return foundType;
            }

            // An assembly whose GetTypes throws is skipped entirely in this scan.
            var allTypes = assemblies.SelectMany( TryLoadAllTypes );

            IEnumerable<Type> TryLoadAllTypes( Assembly assembly ) {
                try {
                    return assembly.GetTypes();
                } catch ( Exception ) {
                    return Array.Empty<Type>();
                }
            }

            return allTypes.FirstOrDefault( x => x.Name == name );
        }
    }
}
