/*
 * Binary serializer that writes a self-describing stream: a version number, a string table, a type
 * table and then the object content. Each runtime type is described once by a DtdType, created on
 * first sight by GetDtdType and numbered by its position in _types. Type references in the stream
 * are those positions, and strings are indices into the table filled by WriteString. Reading
 * rebuilds the type table, then BindType ties each entry to a runtime type through the DtdBinder
 * and picks reader, writer and skipper delegates, so entries without a runtime match are read past
 * and dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Drasario.Serialization {
    public class DtdSerializer {
        /// <summary>
        /// The setter points the binder back at this serializer, so a binder refers to one
        /// serializer at a time.
        /// </summary>
        public DtdBinder Binder {
            get {
                return _binder;
            }

            set {
                _binder = value;
                _binder.Serializer = this;
            }
        }

        public int Version {
            get {
                return _version;
            }
            set {
                _version = value;
            }
        }

        public List<DtdType> Types {
            get {
                return _types;
            }
        }

        public DtdSerializer() {
            _types = new List<DtdType>();
            Binder = new DtdCSharpBinder();

            _strings = new List<string>();
            _stringsToIndex = new Dictionary<string, int>();
            _bindTypesToDtdTypes = new Dictionary<object, DtdType>();
        }

        /// <summary>
        /// Position in this list equals DtdType._index. It survives Serialize calls and is replaced
        /// only when a header is read, so a later type table still lists every type seen before.
        /// </summary>
        internal List<DtdType> _types;
        private List<string> _strings;
        private DtdBinder _binder;
        private int _version = CurrentVersion;
        private Dictionary<string, int> _stringsToIndex; // Values to index write
        /// <summary>
        /// Maps a runtime type object to its DtdType so GetDtdType reuses entries; rebuilt after
        /// every ReadTypes.
        /// </summary>
        private Dictionary<object, DtdType> _bindTypesToDtdTypes;

        /// <summary>
        /// Content is written before types, each into its own buffer, because writing objects
        /// discovers new types and strings and writing types adds more strings; the string table
        /// can be written only after both. BinaryWriter.Write(byte[]) adds no length, so the type
        /// table and content follow the strings directly.
        /// </summary>
        public void Serialize(BinaryWriter writer, object data) {
            // Reset first so the instance counts WriteTypes records cover only this call's
            // content.
            ClearInstances();

            MemoryStream typeStream = new MemoryStream();
            BinaryWriter typeWriter = new BinaryWriter(typeStream);

            MemoryStream contentStream = new MemoryStream();
            BinaryWriter contentWriter = new BinaryWriter(contentStream);

            // Write content and types
            WriteObject(contentWriter, data);
            WriteTypes(typeWriter);

            // Define the result
            writer.Write(_version);
            WriteStrings(writer);
            writer.Write(typeStream.ToArray());
            writer.Write(contentStream.ToArray());
        }
        public byte[] Serialize<T>(T instance) where T : class {
            MemoryStream stream = new MemoryStream();
            using (stream) {
                using (BinaryWriter writer = new BinaryWriter(stream)) {
                    Serialize(writer, instance);
                }
            }
            // MemoryStream.ToArray still works after the stream is disposed.
            return stream.ToArray();
        }
        /// <summary>
        /// Registers each type of this assembly whose namespace begins with nameSpace, a plain
        /// prefix match so "Foo" also matches "FooBar". It then writes a stream whose content is
        /// only a null object, which leaves just the type table that DeserializeClasses and the C#
        /// code generator read.
        /// </summary>
        public void SerializeNameSpace(BinaryWriter writer, string nameSpace) {
            Type[] types = typeof(DtdSerializer).Assembly.GetTypes();
            for (int i = 0; i < types.Length; i++) {
                Type type = types[i];
                string typeNameSpace = type.Namespace;
                if (string.IsNullOrEmpty(typeNameSpace))
                    continue;
                if (typeNameSpace.StartsWith(nameSpace)) {
                    GetDtdType(type);
                }
            }
            Serialize(writer, null);
        }
        /// <summary>
        /// The header must be read first because the content refers to types and strings by index.
        /// </summary>
        public void Deserialize(BinaryReader reader, ref object instance) {
            ReadHeader(reader);
            ReadObject(reader, ref instance);
        }
        public void Deserialize<Type>(BinaryReader reader, ref Type instance) where Type : class {
            object tmpInstance = instance;
            Deserialize(reader, ref tmpInstance);
            // as yields null when the result is not of the requested type.
            instance = tmpInstance as Type;
        }
        public Type Deserialize<Type>(BinaryReader reader) where Type : class {
            object value = null;
            Deserialize(reader, ref value);
            return value as Type;
        }
        public void Deserialize(byte[] content, ref object instance) {
            using (MemoryStream memoryStream = new MemoryStream(content)) {
                using (BinaryReader stream = new BinaryReader(memoryStream)) {
                    Deserialize(stream, ref instance);
                }
            }
        }
        public void Deserialize<Type>(byte[] content, ref Type instance) where Type : class {
            using (MemoryStream memoryStream = new MemoryStream(content)) {
                using (BinaryReader stream = new BinaryReader(memoryStream)) {
                    Deserialize(stream, ref instance);
                }
            }
        }
        public object Deserialize(byte[] content) {
            using (MemoryStream memoryStream = new MemoryStream(content)) {
                using (BinaryReader stream = new BinaryReader(memoryStream)) {
                    object value = null;
                    Deserialize(stream, ref value);
                    return value;
                }
            }
        }
        public Type Deserialize<Type>(byte[] content) where Type : class {
            using (MemoryStream memoryStream = new MemoryStream(content)) {
                using (BinaryReader stream = new BinaryReader(memoryStream)) {
                    Type value = default(Type);
                    Deserialize(stream, ref value);
                    return value;
                }
            }
        }
        /// <summary>
        /// Reads and binds the type table, then reads past the object content without building
        /// anything.
        /// </summary>
        public void DeserializeClasses(BinaryReader reader) {
            ReadHeader(reader);
            SkipObject(reader);
        }
        public void ClearInstances() {
            for (int i = 0; i < _types.Count; i++) {
                DtdType type = _types[i];
                type.Instances.Clear();
                type._instancesToIndex.Clear();
            }
        }

        public static readonly int CurrentVersion = 1;

        private void WriteObject(BinaryWriter writer, object data) {
            if (data != null) {
                DtdType dataType = GetDtdType(Binder.GetInstanceType(data));

                // The type index comes first so ReadObject can choose the matching reader; -1
                // marks null.
                writer.Write(dataType._index);
                dataType._writerReference(writer, dataType, data);
            } else {
                int index = -1;
                writer.Write(index);
            }
        }
        private void ReadObject(BinaryReader reader, ref object instance) {
            int index = reader.ReadInt32();
            if (index >= 0) {
                DtdType type = _types[index];
                // A type with no runtime counterpart is still read past, keeping the stream
                // position right, but yields null.
                if (type._bindData != null) {
                    type._readerReference(reader, type, ref instance);
                } else {
                    type._skiperReference(reader, type);
                    instance = null;
                }
            } else
                instance = null;
        }
        private void SkipObject(BinaryReader reader) {
            int index = reader.ReadInt32();
            if (index >= 0) {
                DtdType type = _types[index];
                type._skiperReference(reader, type);
            }
        }
        /// <summary>
        /// Keeps the invariant that _index equals the position in _types.
        /// </summary>
        private void AddType(DtdType type) {
            type._index = _types.Count;
            _types.Add(type);
        }
        private void WriteStrings(BinaryWriter writer) {
            writer.Write(_strings.Count);
            for (int i = 0; i < _strings.Count; i++) {
                writer.Write(_strings[i]);
            }
            // Cleared after writing so the next Serialize starts a fresh table.
            _strings.Clear();
            _stringsToIndex.Clear();
        }
        private void ReadStrings(BinaryReader reader) {
            _strings.Clear();
            // Reading fills only _strings; lookups by index need no reverse map.
            _stringsToIndex.Clear();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
                string str = reader.ReadString();
                _strings.Add(str);
            }
        }
        /// <summary>
        /// Interns value: the first occurrence takes the next index and later ones reuse it, so
        /// writing "Foo" twice stores it once and puts the same index in the stream twice. A null
        /// value makes the dictionary lookup throw.
        /// </summary>
        public void WriteString(BinaryWriter writer, string value) {
            int index;
            if (!_stringsToIndex.TryGetValue(value, out index)) {
                index = _strings.Count;
                _strings.Add(value);
                _stringsToIndex.Add(value, index);
            }
            writer.Write(index);
        }
        public string ReadString(BinaryReader reader) {
            int index = reader.ReadInt32();
            return _strings[index];
        }
        /// <summary>
        /// Per type: flags; bind name, name, namespace and assembly as string indices; enclosing,
        /// parent and generic definition as type indices with -1 for none; counted interface
        /// indices; attributes; counted subtype indices; counted fields (name, type index, default
        /// value, attributes); instance count. ReadTypes reads the same order, so both change
        /// together.
        /// </summary>
        private void WriteTypes(BinaryWriter writer) {
            writer.Write(_types.Count);
            for (int i = 0; i < _types.Count; i++) {
                DtdType type = _types[i];
                writer.Write((int)type._flags);
                WriteString(writer, type._bindName);
                WriteString(writer, type._name);
                WriteString(writer, type._nameSpace);
                WriteString(writer, type._assembly);
                DtdType enclosingType = type._enclosingType;
                int enclosingTypeIndex = enclosingType != null ? enclosingType._index : -1;
                writer.Write(enclosingTypeIndex);
                DtdType parentType = type._parentType;
                int parentTypeIndex = parentType != null ? parentType._index : -1;
                writer.Write(parentTypeIndex);
                DtdType genericDefinition = type._genericDefinition;
                int genericDefinitionIndex = genericDefinition != null ? genericDefinition._index : -1;
                writer.Write(genericDefinitionIndex);
                writer.Write(type._interfaces.Count);
                for (int j = 0; j < type._interfaces.Count; j++) {
                    writer.Write(type._interfaces[j]._index);
                }
                writer.Write(type._attributes);
                writer.Write(type._subTypes.Count);
                for (int j = 0; j < type._subTypes.Count; j++) {
                    writer.Write(type._subTypes[j]._index);
                }
                writer.Write(type._fields.Count);
                for (int j = 0; j < type._fields.Count; j++) {
                    DtdField field = type._fields[j];
                    WriteString(writer, field._name);
                    writer.Write(field._type._index);
                    writer.Write(field._defaultValue);
                    writer.Write(field._attributes);
                }
                // Runs after WriteObject, so this is the count for the current content; ReadTypes
                // sizes the instance table from it.
                writer.Write(type._instances.Count);
                type._instancesToIndex.Clear();
                Binder.CheckComposeTypeName(type);
            }
        }
        
        private void ReadHeader(BinaryReader reader) {
            _version = reader.ReadInt32();
            ReadStrings(reader);
            ReadTypes(reader);
        }
        /// <summary>
        /// Two passes: every DtdType is created first so an index pointing at a later entry, as a
        /// parent, interface or field type may, resolves while reading.
        /// </summary>
        private void ReadTypes(BinaryReader reader) {
            int typesCount = reader.ReadInt32();
            _types.Clear();
            for (int i = 0; i < typesCount; i++) {
                DtdType type = new DtdType();
                type._index = i;
                _types.Add(type);
            }
            for (int i = 0; i < typesCount; i++) {
                DtdType type = _types[i];
                type._flags = (DtdTypeFlags)reader.ReadInt32();
                type._bindName = ReadString(reader);
                type._name = ReadString(reader);
                type._nameSpace = ReadString(reader);
                type._assembly = ReadString(reader);
                {
                    int index = reader.ReadInt32();
                    type._enclosingType = index < 0 ? null : _types[index];
                }
                {
                    int index = reader.ReadInt32();
                    type._parentType = index < 0 ? null : _types[index];
                }
                {
                    int index = reader.ReadInt32();
                    type._genericDefinition = index < 0 ? null : _types[index];
                }
                {
                    int interfacesCount = reader.ReadInt32();
                    for (int j = 0; j < interfacesCount; j++) {
                        int index = reader.ReadInt32();
                        type._interfaces.Add(_types[index]);
                    }
                }
                type._attributes = reader.ReadInt32();
                {
                    int subTypesCount = reader.ReadInt32();
                    for (int j = 0; j < subTypesCount; j++) {
                        int index = reader.ReadInt32();
                        type._subTypes.Add(_types[index]);
                    }
                }
                {
                    int fieldsCount = reader.ReadInt32();
                    for (int j = 0; j < fieldsCount; j++) {
                        DtdField field = new DtdField();
                        field._name = ReadString(reader);
                        {
                            var index = reader.ReadInt32();
                            field._type = _types[index];
                        }
                        field._defaultValue = reader.ReadInt32();
                        field._attributes = reader.ReadInt32();
                        type._fields.Add(field);
                    }
                }
                int instancesCount = reader.ReadInt32();
                DtdTools.Resize<object>(type._instances, instancesCount, null);
            }
            // Binding waits until all entries are read because BindType follows subtypes and field
            // types into other entries.
            _bindTypesToDtdTypes.Clear();
            for (int i = 0; i < _types.Count; i++) {
                BindType(_types[i]);
            }
            for (int i = 0; i < _types.Count; i++) {
                DtdType type = _types[i];
                if (type.BindData != null)
                    _bindTypesToDtdTypes.Add(type.BindData, type);
            }
            Binder.BindingIsFinish();
        }
        /// <summary>
        /// Skips the base chain first, root-most base first, then the type's own fields.
        /// </summary>
        private static void SkipClassParent(BinaryReader stream, DtdType type) {
            if (type._parentType != null)
                SkipClassParent(stream, type._parentType);
            SkipClass(stream, type);
        }
        private static void SkipClass(BinaryReader stream, DtdType type) {
            for (int i = 0, count = type._fields.Count; i < count; i++) {
                DtdField field = type._fields[i];
                field._type._skiperReference(stream, field._type);
            }
        }
        /// <summary>
        /// These overloads have the reader shape, so SkipClass and SkipClassParent can also serve
        /// as readers for unbound types; data is left untouched.
        /// </summary>
        private static void SkipClassParent(BinaryReader stream, DtdType type, ref object data) {
            SkipClassParent(stream, type);
        }
        private static void SkipClass(BinaryReader stream, DtdType type, ref object data) {
            SkipClass(stream, type);
        }
        /// <summary>
        /// While writing, this is the path by which new entries enter _types.
        /// </summary>
        public DtdType GetDtdType(object bindType) {
            DtdType type;
            if (!_bindTypesToDtdTypes.TryGetValue(bindType, out type))
                type = CreateDtdType(bindType);
            return type;
        }

        public static bool VerboseSkips = true;

        /// <summary>
        /// Reader for types the binder knows by name but that found no runtime type: consumes the
        /// data and leaves the instance as it was.
        /// </summary>
        private void BindTypeSkiper(BinaryReader stream, DtdType dataType, ref object data) {
            dataType._skiper(stream, dataType);
        }
        /// <summary>
        /// The entry is mapped and numbered before its generic definition, parent, interfaces,
        /// enclosing type, subtypes and field types are resolved. A type that refers back to
        /// itself, such as through a field of its own type, therefore finds the existing entry
        /// instead of recursing endlessly, and gets a lower index than the types first reached
        /// through it.
        /// </summary>
        private DtdType CreateDtdType(object bindType) {
            DtdType type = new DtdType();
            type._bindData = bindType;
            type._flags = Binder.GetFlags(bindType);
            _bindTypesToDtdTypes.Add(bindType, type);
            AddType(type);
            // If this is a generic, generate generic definition
            if (type.IsGeneric) {
                object genericDefinition = Binder.GetGenericDefinition(bindType);
                type._genericDefinition = GetDtdType(genericDefinition);
            }
            // If bind type has parent, generate parent
            object parentType = Binder.GetParentType(bindType);
            if (parentType != null) {
                type._parentType = GetDtdType(parentType);
            }
            // Generate interfaces
            List<object> interfaces = Binder.GetInterfaces(bindType);
            for (int i = 0; i < interfaces.Count; i++) {
                type._interfaces.Add(GetDtdType(interfaces[i]));
            }
            object enclosingType;
            Binder.DecomposeTypeName(bindType, out type._name, out type._nameSpace, out enclosingType, out type._assembly);
            type._enclosingType = enclosingType != null ? GetDtdType(enclosingType) : null;
            // Generate subTypes
            {
                List<object> subTypes = Binder.GetSubTypes(bindType);
                for (int i = 0; i < subTypes.Count; i++) {
                    DtdType subType = GetDtdType(subTypes[i]);
                    type._subTypes.Add(subType);
                }
            }
            // Variables of instance
            DtdType sourceType = Binder.FindType(bindType);
            if (sourceType != null) {
                type._bindName = sourceType._bindName;
                type._writer = sourceType._writer;
            } else {
                type._bindName = type._name;
                type._writer = Binder.GetClassWriter(type._parentType != null);
            }
            if (type.IsReferencable)
                type._writerReference = Binder.GetReferenceWriter(type);
            else
                type._writerReference = type._writer;
            // Generate fields
            {
                List<object> fields = Binder.GetFields(bindType, true);
                for (int i = 0; i < fields.Count; i++) {
                    object fieldTypeData;
                    object fieldData = fields[i];
                    DtdField field = new DtdField();
                    Binder.GetField(bindType, fieldData, out fieldTypeData, out field._name, out field._defaultValue);
                    field._bindData = fieldData;
                    // Fields the binder rejects are left out of the description entirely.
                    if (Binder.IsSerializable(field, false)) {
                        field._type = GetDtdType(fieldTypeData);
                        // Array fields are only logged; the field is still added.
                        if (field._type.BindName == DtdBinder.ArrayName) {
                            DtdTools.LogError("Dtd array not supported (parent = " + bindType + " field = " + field.Name);
                        }
                        field._writer = Binder.GetFieldWriter();
                        type._fields.Add(field);
                    }
                }
            }
            // Only logs, without failing, a user type that would serialize nothing.
            if (sourceType == null
                && type._fields.Count == 0
                && !type.IsInterface
                && !type.IsGenericParameter
                && type.ParentType == null
                && !type.IsGenericDefinition
                && !IsSystem(type)
                && type.IsSerializable) {
                DtdTools.LogError("Class " + type._name + " (" + type.TypeName + ")has no fields to serialize");
            }
            if (type.ParentType != null && type.ParentType.IsCollection) {
                DtdTools.LogError("Class " + type._name + " (" + type.TypeName + "), it's forbidden to inherit the collections");
            }
            return type;
        }
        public static bool IsSystem(DtdType type) {
            return type.Assembly.StartsWith("mscorlib") || type.NameSpace.StartsWith("System");
        }
        /// <summary>
        /// Entries already bound return at once, which also ends recursion through self-referencing
        /// fields. Entries that fail to bind keep a null _bindData and end up with skip delegates,
        /// and they are looked up again whenever reached.
        /// </summary>
        private void BindType(DtdType type) {
            if (type._bindData != null)
                return;
            // Generic arguments are bound before the type itself is looked up by full name.
            for (int i = 0; i < type._subTypes.Count; i++) {
                BindType(type._subTypes[i]);
            }
            DtdType sourceType = Binder.FindDtdTypeByName(type._bindName);
            type._bindData = Binder.GetBindTypeByFullName(type);
            // Bound value types other than the enumeration get a default instance from the binder.
            if (type._bindData != null && type.IsValueType && type.Name != DtdBinder.EnumerationName) {
                type._defaultValue = Binder.CreateInstance(type);
            }
            // Types the binder knows by bind name reuse its delegates; if no runtime type was
            // found, reads go through BindTypeSkiper and discard the data.
            if (sourceType != null) {
                type._skiper = sourceType._skiper;
                if (type._bindData != null)
                    type._reader = sourceType._reader;
                else
                    type._reader = BindTypeSkiper;
                type._writer = sourceType._writer;
            } else {
                bool hasParent = type._parentType != null;
                if (hasParent) {
                    type._skiper = SkipClassParent;
                } else {
                    type._skiper = SkipClass;
                }
                if (type._bindData != null) {
                    type._reader = Binder.GetClassReader(hasParent);
                    type._writer = Binder.GetClassWriter(hasParent);
                } else {
                    if (hasParent) {
                        type._reader = SkipClassParent;
                    } else {
                        type._reader = SkipClass;
                    }
                }
                // A field is read only if it was matched to a runtime field and the binder allows
                // it; otherwise its data is skipped. For example, a field renamed since the stream
                // was written keeps a null _bindData and is skipped.
                for (int i = 0; i < type._fields.Count; i++) {
                    DtdField field = type._fields[i];
                    if (type._bindData != null) {
                        BindType(field._type);
                        if (field._type._bindData != null) {
                            BindFieldByNameAndType(type, field);
                        }
                    }
                    if (field._bindData != null && Binder.IsSerializable(field, true))
                        field._reader = Binder.GetFieldReader();
                    else
                        field._reader = Binder.GetFieldSkiper();
                    field._writer = Binder.GetFieldWriter();
                }
            }
            // Referencable types get reference delegates from the binder; unbound ones read
            // through SkipReference so their bytes are still consumed.
            if (type.IsReferencable) {
                type._skiperReference = Binder.GetReferenceSkiper(type);
                type._writerReference = Binder.GetReferenceWriter(type);
                if (type._bindData != null)
                    type._readerReference = Binder.GetReferenceReader(type);
                else
                    type._readerReference = SkipReference;
            } else {
                type._readerReference = type._reader;
                type._skiperReference = type._skiper;
                type._writerReference = type._writer;
            }
        }
        private static void SkipReference(BinaryReader stream, DtdType type, ref object data) {
            type._skiperReference(stream, type);
        }
        /// <summary>
        /// Looks for the runtime field whose name and bound type match the stream field, comparing
        /// the type objects by reference; the first match wins. With no match sourceField._bindData
        /// stays null and BindType assigns a field skipper.
        /// </summary>
        private void BindFieldByNameAndType(DtdType containerType, DtdField sourceField) {
            object bindTypeData = containerType._bindData;
            List<object> fieldsData = Binder.GetFields(bindTypeData, false);
            for (int i = 0; i < fieldsData.Count; i++) {
                var fieldData = fieldsData[i];
                object fieldTypeData;
                string name;
                int defaultValue;
                Binder.GetField(bindTypeData, fieldData, out fieldTypeData, out name, out defaultValue);
                if (sourceField._name == name && sourceField._type._bindData == fieldTypeData) {
                    sourceField._bindData = fieldData;
                    break;
                }
            }
        }
    }
}
