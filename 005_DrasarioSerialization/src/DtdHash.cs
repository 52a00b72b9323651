/*
 * Supplies a comparer that matches objects by reference identity rather than by an overridden
 * Equals, and an attribute that carries an assembly name string.
 */
using System;
using System.Collections.Generic;

namespace Drasario.Serialization {
    public class ObjectReferenceEqualityComparer<Type> : IEqualityComparer<Type> {

        public bool Equals(Type x, Type y) {
            return Object.ReferenceEquals(x, y);
        }

        public int GetHashCode(Type obj) {
            // This ignores any GetHashCode override, which keeps it consistent with the reference
            // test above.
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }

    }

    public sealed class SourceAssembly : System.Attribute {
        public readonly string Name;

        public SourceAssembly(string name) {
            Name = name;
        }

    }

}
