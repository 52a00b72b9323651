/*
 * Base binder that holds the DtdType registry and defines the stream format for object references
 * and class bodies. AddType appends to Types. FindDtdTypeByName and FindType scan that list in
 * order, the first by exact name and the second through the abstract IsIsAssignableFrom test, so
 * the earliest matching registration wins. Every reference is encoded as a type index, or -1 for
 * null, then an instance index, then a flag saying whether the object's body follows or was
 * already written. Shared and cyclic objects are therefore stored once per type table. Class
 * bodies are the fields' own writers and readers run in order, with parent fields first when a
 * parent exists. The name helpers compose a CLR-style full type name.
 */
using System;
using System.Collections.Generic;

namespace Drasario.Serialization
{
    /// <summary>
    /// Subclasses answer every type-system question through abstract members that take opaque
    /// object bind types.
    /// </summary>
    public abstract class DtdBinder
    {
        public readonly static string EnclosingSuffix = "+";
        public readonly static string GenericPrefix = "`";
        public readonly static string GroupPrefix = "[";
        public readonly static string GroupSuffix = "]";
        public readonly static string GroupSeparator = ",";
        public readonly static string NameSpaceSeparator = ".";
        public readonly static string Space = " ";
        public readonly static string EnumerationName = "Enum";
        public readonly static string ListName = "List";
        public readonly static string ArrayName = "Array";
        public readonly static string DictionaryName = "Dictionary";
        public readonly static string DateTimeName = "DateTime";
        public readonly static string StringName = "String";
        /// <summary>
        /// Used to map instances and stream indexes to DtdType entries and to read and write
        /// strings.
        /// </summary>
        public DtdSerializer Serializer;
        /// <summary>
        /// Order matters: both lookup methods return the first match.
        /// </summary>
        public List<DtdType> Types = new List<DtdType>();
        public abstract object GetInstanceType(object instance);
        public abstract bool IsSerializable(DtdField field, bool read);
        public abstract List<object> GetFields(object bindType, bool declareOnly);
        public abstract void GetField(object container, object field, out object type, out string name, out int defaultValue);
        public abstract object CreateInstance(DtdType type);
        public abstract bool IsIsAssignableFrom(object bindHeritedType, object bindBaseType);
        public abstract object GetBindTypeByFullName(DtdType type);
        public virtual void BindingIsFinish() { }
        public virtual void CheckComposeTypeName(DtdType type) { }
        public abstract DtdReadField GetFieldReader();
        public virtual DtdWriteInstance GetReferenceWriter(DtdType type) { return WriteReference; }
        public virtual DtdReadInstance GetReferenceReader(DtdType type) { return ReadReference; }
        public virtual DtdSkipInstance GetReferenceSkiper(DtdType type) { return SkipReference; }
        /// <summary>
        /// Recurses to the root before writing, so fields come out base-most first. For a chain C :
        /// B : A, the fields of A are written, then B, then C. ReadClassParent must follow the same
        /// order.
        /// </summary>
        static void WriteClassParent(BinaryWriter stream, DtdType type, object data)
        {
            if (type._parentType != null) WriteClassParent(stream, type._parentType, data);
            WriteClass(stream, type, data);
        }
        static void ReadClassParent(BinaryReader stream, DtdType type, ref object data)
        {
            if (type._parentType != null) ReadClassParent(stream, type._parentType, ref data);
            ReadClass(stream, type, ref data);
        }
        /// <summary>
        /// hasParent selects the recursive variant that also handles inherited fields. Otherwise
        /// only the type's own _fields are processed.
        /// </summary>
        public virtual DtdReadInstance GetClassReader(bool hasParent)
        {
            if (hasParent) return ReadClassParent;
            return ReadClass;
        }
        public virtual DtdWriteInstance GetClassWriter(bool hasParent)
        {
            if (hasParent) return WriteClassParent;
            return WriteClass;
        }
        public abstract List<object> GetSubTypes(object bindType);
        public abstract object GetParentType(object bindType);
        public abstract List<object> GetInterfaces(object bindType);
        public abstract object GetGenericDefinition(object bindType);
        public abstract DtdTypeFlags GetFlags(object bindType);
        public abstract void DecomposeTypeName(object bindType, out string name, out string nameSpace, out object enclosingType, out string assembly);
        public abstract DtdWriteField GetFieldWriter();
        /// <summary>
        /// Has the DtdReadField shape so it can be used in place of a field reader. It ignores the
        /// container and only consumes the field's bytes through its type's reference skiper.
        /// </summary>
        internal static void SkipField(BinaryReader stream, DtdField field, ref object container)
        {
            field._type._skiperReference.Invoke(stream, field._type);
        }
        internal static void ReadClass(BinaryReader stream, DtdType type, ref object data)
        {
            //读类，也就是读实例
            int c = type._fields.Count;
            //依次调用字段的 Reader 方法
            for (int f = 0; f < c; f++)
            {
                var field = type._fields[f];
                // The same data reference goes to every field reader, so each field fills in the
                // same instance.
                field._reader.Invoke(stream, field, ref data);
            }
        }
        internal static void WriteClass(BinaryWriter stream, DtdType type, object data)
        {
            //写类，也就是写实例
            int c = type._fields.Count;
            //依次调用字段的 Writer 方法
            for (int f = 0; f < c; f++)
            {
                var field = type._fields[f];
                field._writer.Invoke(stream, field, data);
            }
        }
        public virtual DtdReadField GetFieldSkiper()
        {
            return SkipField;
        }
        /// <summary>
        /// Linear scan with ordinal string equality. Returns null when nothing matches.
        /// </summary>
        public DtdType FindDtdTypeByName(string bindName)
        {
            //通过名称找到类型（内置类型列表）
            int c = Types.Count;
            for (int t = 0; t != c; t++)
            {
                DtdType type = Types[t];
                if (type._bindName == bindName) return type;
            }
            return null;
        }
        /// <summary>
        /// 添加类型
        /// </summary>
        public DtdType AddType(string bindName, Type type, DtdWriteInstance writer, DtdReadInstance reader, DtdSkipInstance skiper)
        {
            // _name starts as the bind name. Duplicate names are not checked, so a repeated
            // registration is appended and FindDtdTypeByName keeps returning the earlier one.
            DtdType t = new DtdType();
            t._bindName = bindName;
            t._name = bindName;
            t._bindData = type;
            t._writer = writer;
            t._reader = reader;
            t._skiper = skiper;
            Types.Add(t);
            return t;
        }
        public DtdType FindType(object bindType)
        {
            int c = Types.Count;
            for (int t = 0; t != c; t++)
            {
                DtdType type = Types[t];
                // The registered type is passed as the base argument, so this returns the first
                // entry that bindType can be assigned to.
                if (IsIsAssignableFrom(bindType, type._bindData)) return type;
            }
            return null;
        }

        /// <summary>
        /// Writes one reference record. For example, the same object written twice produces
        /// [typeIdx, 0, true, body] the first time and [typeIdx, 0, false] the second time. The
        /// type parameter is not used here.
        /// </summary>
        public void WriteReference(BinaryWriter stream, DtdType type, object data)
        {
            if (data != null)
            {
                // The DtdType is taken from the runtime instance, so a derived object in a
                // base-typed slot is recorded with its own type.
                DtdType dtd = Serializer.GetDtdType(GetInstanceType(data));
                int indexType = dtd._index;
                stream.Write(indexType);//写入类型的索引值
                int indexInstance;
                if (!dtd._instancesToIndex.TryGetValue(data, out indexInstance))
                {
                    // The instance is given its index and registered before its body is written.
                    // If the body reaches this object again through a cycle, the lookup finds it
                    // and writes a back-reference instead of recursing without end.
                    indexInstance = dtd._instances.Count;
                    dtd._instances.Add(data);
                    dtd._instancesToIndex.Add(data, indexInstance);
                    stream.Write(indexInstance);//写实例的索引值
                    stream.Write(true);//标记真实实例
                    dtd._writer(stream, dtd, data);
                }
                else
                {
                    stream.Write(indexInstance);//写实例的索引值
                    stream.Write(false);//标记重定向
                }
            }
            else
            {
                // Null is written as a single int32 of -1, with no instance index or flag after
                // it.
                int index = -1;
                stream.Write(index);
            }
        }
        public void ReadReference(BinaryReader stream, DtdType type, ref object data)
        {
            int indexType = stream.ReadInt32();
            if (indexType != -1)
            {
                //实例B引用实例A时，实例A存储在类型的实例列表中，实例B 表达为对该列表中实例 A 的引用
                int indexInstance = stream.ReadInt32();
                bool isNewInstance = stream.ReadBoolean();
                // The stored index is looked up in Serializer._types, so the writer's and reader's
                // type tables must line up index for index.
                DtdType dtd = Serializer._types[indexType];
                if (isNewInstance)
                {
                    // A null _bindData marks a type with no local binding: its body is skipped and
                    // the result is null.
                    if (dtd._bindData != null)
                    {
                        object value = data;
                        //如果类型定义是派生关系，那么我们需要保存实例的实际类型
                        if (value == null || !IsIsAssignableFrom(GetInstanceType(value), dtd._bindData)) value = CreateInstance(dtd);

                        // The object is stored before its body is read so that nested
                        // back-references to this index resolve to the object being filled. It is
                        // stored again afterwards because the reader may replace value, as the
                        // value-type readers do. A slot must already exist at indexInstance.
                        dtd._instances[indexInstance] = value;
                        dtd._reader(stream, dtd, ref value);
                        dtd._instances[indexInstance] = value;
                        // The result is returned only if it is compatible with the expected type;
                        // otherwise it is null, though it stays in the table for later
                        // back-references.
                        data = IsIsAssignableFrom(dtd._bindData, type._bindData) ? value : null;
                    }
                    else
                    {
                        data = null;
                        dtd._skiper(stream, dtd);
                    }
                }
                else
                {
                    // A back-reference returns the object already read at that index, under the
                    // same compatibility check.
                    data = dtd._bindData != null && IsIsAssignableFrom(dtd._bindData, type._bindData) ? dtd._instances[indexInstance] : null;
                }
            }
            else data = null;
        }
        /// <summary>
        /// Consumes one reference record without keeping it. A null takes 4 bytes and a
        /// back-reference takes 9 (two int32 values and a bool); only a new instance carries a body
        /// to skip.
        /// </summary>
        public void SkipReference(BinaryReader stream, DtdType type)
        {
            int indexType = stream.ReadInt32();
            if (indexType != -1)
            {
                int indexInstance = stream.ReadInt32();
                bool isNewInstance = stream.ReadBoolean();
                if (isNewInstance)
                {
                    DtdType t = Serializer._types[indexType];
                    t._skiper(stream, t);
                }
            }
        }

        /// <summary>
        /// Recurses outward first, so Inner nested in Mid nested in Outer yields "Outer+Mid+",
        /// ready to prefix Inner.
        /// </summary>
        public string GetEnclosingTypeNames(DtdType type)
        {
            if (type._enclosingType != null)
                return GetEnclosingTypeNames(type._enclosingType) + type._enclosingType._name + EnclosingSuffix;
            else return string.Empty;
        }
        /// <summary>
        /// GenerateGeneric
        /// </summary>
        public string GetGenericName(DtdType type)
        {
            //定义一个范型名字：`2[[类型1],[类型2]]
            if (type._subTypes.Count == 0) return string.Empty;
            // Each subtype name is composed recursively through ComposeTypeFullName, so nested
            // generics nest their brackets.
            string name = GenericPrefix + type._subTypes.Count + GroupPrefix;
            for (int c = 0; c != type._subTypes.Count; c++)
            {
                name += GroupPrefix + ComposeTypeFullName(type._subTypes[c]) + GroupSuffix;
                if (c != type._subTypes.Count - 1) name += GroupSeparator;
            }
            name += GroupSuffix;
            return name;
        }
        /// <summary>
        /// The namespace and its dot are left out when the namespace is empty. For example,
        /// namespace "A", name "Map" with subtypes X and Y, and assembly "Asm" give
        /// "A.Map`2[[X],[Y]],Asm".
        /// </summary>
        public virtual string ComposeTypeFullName(DtdType type)
        {
            return (type._nameSpace.Length != 0 ? type._nameSpace + NameSpaceSeparator : string.Empty) + GetEnclosingTypeNames(type) +
                type._name + GetGenericName(type) + GroupSeparator + type._assembly;
        }
    }
}
