/*
 * Holds a metadata model of serialized types and their fields. DtdType records a type's names, its
 * enclosing, parent and generic-definition types, type arguments, interfaces, fields and flag
 * bits, plus read, write and skip delegates both for values and for references; DtdField records
 * one field's name, type, default and its own read and write delegates. DtdType also keeps an
 * instance list with an identity-keyed map from instance to index. Kind checks such as IsStruct
 * and IsReferencable are derived from the flag bits, and TypeName renders closed generic names
 * recursively. Both classes use ValueTypeTypeConverter so editors can expand and rebuild them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Drasario.Serialization {
    /// <summary>
    /// The public properties are read-only, so values are set through the internal fields, which
    /// only code inside this assembly can reach.
    /// </summary>
    [TypeConverter(typeof(ValueTypeTypeConverter))]
    public class DtdField {

        internal string _name;

        internal DtdType _type;

        /// <summary>
        /// Unlike DtdType's default value, which is an object, a field's default is held as an
        /// Int32.
        /// </summary>
        internal Int32 _defaultValue;

        internal Int32 _attributes;

        internal object _bindData;

        internal DtdWriteField _writer;

        internal DtdReadField _reader;

        public string Name { get { return _name; } }

        public DtdType Type { get { return _type; } }

        public Int32 DefaultValue { get { return _defaultValue; } }

        public object BindData { get { return _bindData; } }

    }

    [TypeConverter(typeof(ValueTypeTypeConverter))]
    public class DtdType {

        internal string _bindName;

        internal string _name;

        internal string _nameSpace;

        internal string _assembly;

        internal DtdType _enclosingType;

        internal DtdType _parentType;

        internal DtdType _genericDefinition;

        internal DtdTypeFlags _flags;

        internal List<DtdType> _subTypes;

        internal List<DtdType> _interfaces;

        internal Int32 _attributes;

        internal Int32 _index;

        internal List<DtdField> _fields;

        internal object _bindData;

        internal object _defaultValue;

        /// <summary>
        /// These two collections are meant to be kept together; the map compares keys by reference,
        /// so two distinct but Equal objects get separate entries.
        /// </summary>
        internal List<object> _instances;

        internal DtdWriteInstance _writer;

        internal DtdReadInstance _reader;

        internal DtdSkipInstance _skiper;

        internal DtdWriteInstance _writerReference;

        internal DtdReadInstance _readerReference;

        internal DtdSkipInstance _skiperReference;

        internal Dictionary<object, Int32> _instancesToIndex;

        /// <summary>
        /// All collections and the identity map are created here so callers can add to them without
        /// null checks. The name, assembly and type links stay null until they are assigned, while
        /// the namespace and bind name start as empty strings.
        /// </summary>
        public DtdType() {
            _subTypes = new List<DtdType>();
            _interfaces = new List<DtdType>();
            _fields = new List<DtdField>();
            _instances = new List<object>();
            _nameSpace = string.Empty;
            _bindName = string.Empty;
            _instancesToIndex = new Dictionary<object, int>(new ObjectReferenceEqualityComparer<object>());
        }

        public string BindName { get { return _bindName; } }

        public string Name { get { return _name; } }

        public string NameSpace { get { return _nameSpace; } }

        public string Assembly { get { return _assembly; } }

        public DtdType EnclosingType { get { return _enclosingType; } }

        public DtdType ParentType { get { return _parentType; } }

        public List<DtdType> Interfaces { get { return _interfaces; } }

        public List<DtdType> SubTypes { get { return _subTypes; } }

        public Int32 Index { get { return _index; } }

        public List<DtdField> Fields { get { return _fields; } }

        public object BindData { get { return _bindData; } }

        public object DefaultValue { get { return _defaultValue; } }

        public List<object> Instances { get { return _instances; } }

        public bool IsPrimitive {
            get { return HasFlag(DtdTypeFlags.Primitive); }
            set { SetFlag(DtdTypeFlags.Primitive, value); }
        }

        public bool IsInterface {
            get { return HasFlag(DtdTypeFlags.Interface); }
            set { SetFlag(DtdTypeFlags.Interface, value); }
        }

        public bool IsGeneric {
            get { return HasFlag(DtdTypeFlags.Generic); }
            set { SetFlag(DtdTypeFlags.Generic, value); }
        }

        public bool IsGenericDefinition {
            get { return HasFlag(DtdTypeFlags.GenericDefinition); }
            set { SetFlag(DtdTypeFlags.GenericDefinition, value); }
        }

        public bool IsGenericParameter {
            get { return HasFlag(DtdTypeFlags.GenericParameter); }
            set { SetFlag(DtdTypeFlags.GenericParameter, value); }
        }

        public bool IsValueType {
            get { return HasFlag(DtdTypeFlags.ValueType); }
            set { SetFlag(DtdTypeFlags.ValueType, value); }
        }

        public bool IsEnum {
            get { return HasFlag(DtdTypeFlags.Enum); }
            set { SetFlag(DtdTypeFlags.Enum, value); }
        }

        public bool IsString {
            get { return HasFlag(DtdTypeFlags.String); }
            set { SetFlag(DtdTypeFlags.String, value); }
        }

        public bool IsSerializable {
            get { return HasFlag(DtdTypeFlags.Serializable); }
            set { SetFlag(DtdTypeFlags.Serializable, value); }
        }

        /// <summary>
        /// A struct is a value type that is not a string, enum or primitive. Flags
        /// ValueType|Primitive, as for an int, give false; ValueType alone gives true.
        /// </summary>
        public bool IsStruct {
            get { return !IsString && !IsEnum && !IsPrimitive && IsValueType; }
        }

        /// <summary>
        /// Any type not flagged as value type, enum or string counts, which includes interfaces and
        /// classes.
        /// </summary>
        public bool IsReferencable {
            get { return !IsValueType && !IsEnum && !IsString; }
        }

        public bool IsCollection {
            // Only the binder's list and dictionary names count as collections; every other bind
            // name gives false.
            get { return _bindName == DtdBinder.ListName || _bindName == DtdBinder.DictionaryName; }
        }

        public bool HasFlag(DtdTypeFlags flag) {
            // This is true when any bit of flag is set, so a combined mask tests for at least one
            // of its bits.
            return (_flags & flag) != 0;
        }

        public void SetFlag(DtdTypeFlags flag, bool enable) {
            // Sets or clears only the given bits. Enabling Enum on ValueType flags leaves both
            // bits set, and disabling Enum afterwards removes it alone.
            _flags = enable ? _flags | flag : _flags & ~flag;
        }

        public bool HasGenericParameters {
            get {
                // Checks direct type arguments only; a generic parameter nested deeper, as in
                // List<List<T>>, does not make this true.
                for (int i = 0, imax = SubTypes.Count; i < imax; ++i) {
                    if (SubTypes[i].IsGenericParameter)
                        return true;
                }
                return false;
            }
        }

        public List<string> GetFieldNames() {
            // The result is a new list in field order, so changing it does not alter Fields.
            List<string> names = new List<string>();
            for (int i = 0, imax = Fields.Count; i < imax; ++i) {
                names.Add(Fields[i].Name);
            }
            return names;
        }

        public string TypeName {
            get {
                // Recurses through the type arguments. A type named Dictionary with arguments
                // Int32 and List<String> renders as "Dictionary<Int32, List<String>>"; namespace
                // and enclosing type are left out.
                string answer = _name;
                if (_subTypes.Count > 0) {
                    answer += "<";
                    for (int i = 0, imax = _subTypes.Count; i < imax; ++i) {
                        var subType = _subTypes[i];
                        answer += subType.TypeName;
                        if (i != imax - 1)
                            answer += ", ";
                    }
                    answer += ">";
                }
                return answer;
            }
        }

    }

}
