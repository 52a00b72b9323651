/*
 * Declares three marker attributes that have no members and take no arguments.
 */
using System;

namespace Drasario.Serialization {
    public class DontRead: System.Attribute{}

    public class GeneratedProperty : System.Attribute { }

    public class DtdSerializeField : Attribute { }

}
