/*
 * Turns a serialized type table back into C# source declarations. The public Generate reads only
 * the header through DtdSerializer.DeserializeClasses. It wraps every DtdType in an EnclosingType
 * whose Parent is its enclosing type, and places each parentless type under a chain of namespace
 * nodes built by TryAddNameSpace. These wrappers form a tree that the private Generate walks
 * depth-first, writing namespace blocks, enums, and classes, structs or interfaces with a field
 * and a property per DtdField. GetTypeName qualifies each type reference just enough for the scope
 * being written, and indentation travels as a tab string in prefix.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Drasario.Serialization {
    public class DtdCSharpCodeGenerator {
        /// <summary>
        /// Attribute name written in front of each generated property, appearing in the output as
        /// [GeneratedProperty].
        /// </summary>
        public static readonly string GeneratedProperty = "GeneratedProperty";
        public static readonly string GeneratedAssembly = "GeneratedAssembly";
        /// <summary>
        /// Node of the output tree: either a type (Type set) or one segment of a dotted namespace
        /// (Type null, NameSpace holding only that last segment); a null Parent marks a root.
        /// </summary>
        public class EnclosingType {
            public EnclosingType Parent;
            public DtdType Type;
            public string NameSpace;
        }
        
        private DtdSerializer Serializer;
        /// <summary>
        /// Keyed by the full dotted namespace so each namespace node is created once and shared by
        /// every type in it.
        /// </summary>
        private Dictionary<string, EnclosingType> NameSpaces;
        /// <summary>
        /// The first types.Count entries line up by index with Serializer._types, so a type's node
        /// is reached through DtdType._index; namespace nodes are appended after them.
        /// </summary>
        private List<EnclosingType> EnclosingTypes;

        /// <summary>
        /// File.CreateText creates or truncates the output before the DTD file is opened, so a DTD
        /// file that fails to open still leaves an empty output file.
        /// </summary>
        public void Generate(string dtdFileName, string classesFileName) {
            using (StreamWriter textWriter = File.CreateText(classesFileName)) {
                using (BinaryReader binaryReader = new BinaryReader(File.Open(dtdFileName, FileMode.Open))) {
                    Generate(binaryReader, textWriter);
                }
            }
        }
        /// <summary>
        /// Returns the node for a dotted namespace, creating it and any missing ancestors: "A.B.C"
        /// makes C under B under A, and a later "A.B.D" reuses B. A name without a dot, including
        /// the empty one, becomes a root.
        /// </summary>
        private EnclosingType TryAddNameSpace(string fullNameSpace) {
            EnclosingType type;
            if (!NameSpaces.TryGetValue(fullNameSpace, out type)) {
                type = new EnclosingType();
                EnclosingTypes.Add(type);
                // add parent namespace
                int lastIndex = fullNameSpace.LastIndexOf(".");
                if (lastIndex >= 0) {
                    string parentNameSpace = fullNameSpace.Substring(0, lastIndex);
                    type.NameSpace = fullNameSpace.Substring(lastIndex + 1);
                    EnclosingType parent = TryAddNameSpace(parentNameSpace);
                    type.Parent = parent;
                } else {
                    type.NameSpace = fullNameSpace;
                }
                NameSpaces.Add(fullNameSpace, type);
            }
            return type;
        }
        /// <summary>
        /// The stream must be laid out as DtdSerializer.Serialize writes it. The blocks below must
        /// keep this order, because namespaces are attached only to types still parentless after
        /// enclosing types are set.
        /// </summary>
        public void Generate(BinaryReader reader, StreamWriter writer) {
            this.Serializer = new DtdSerializer();
            Serializer.DeserializeClasses(reader);

            writer.WriteLine("using System;");
            writer.WriteLine("using System.Collections;");
            writer.WriteLine("using System.Collections.Generic;");
            writer.WriteLine("using System.ComponentModel;");
            writer.WriteLine("using Drasario.Serialization;");
            writer.WriteLine();

            string prefix = string.Empty;
            List<DtdType> types = this.Serializer._types;

            // Create enclosing types
            {
                this.EnclosingTypes = new List<EnclosingType>();
                for (int i = 0; i < types.Count; i++) {
                    EnclosingType encType = new EnclosingType();
                    encType.Type = types[i];
                    this.EnclosingTypes.Add(encType);
                }
            }
            // Define types parents
            {
                for (int i = 0; i < types.Count; i++) {
                    EnclosingType encType = this.EnclosingTypes[i];
                    DtdType type = encType.Type;
                    // _enclosingType._index is used directly as a list index, relying on
                    // EnclosingTypes[i] wrapping types[i].
                    if (type._enclosingType != null) {
                        encType.Parent = this.EnclosingTypes[type._enclosingType._index];
                    }
                }
            }
            // Create namespaces
            {
                this.NameSpaces = new Dictionary<string, EnclosingType>();
                for (int i = 0; i < types.Count; i++) {
                    EnclosingType encType = this.EnclosingTypes[i];
                    if (encType.Parent == null && encType.Type != null) {
                        string nameSpace = encType.Type._nameSpace;
                        // Top-level types in a namespace starting with System get no namespace
                        // node and stay roots.
                        if (!nameSpace.StartsWith("System")) {
                            encType.Parent = this.TryAddNameSpace(nameSpace);
                        }
                    }
                }
            }
            // Generate code
            {
                TreeNode<EnclosingType> enclosingTypeTree = TreeNode<EnclosingType>.CreateTreeFromParents(this.EnclosingTypes, (c) => c.Parent);
                for (int i = 0; i < enclosingTypeTree.Children.Count; i++) {
                    Generate(enclosingTypeTree.Children[i], writer, prefix);
                }
            }
        }
        private void GenerateNameSpace(TreeNode<EnclosingType> node, StreamWriter writer, string prefix) {
            string nameSpace = node.Data.NameSpace;

            // Types with an empty namespace get no block and no extra indentation.
            if (nameSpace.Length > 0) {
                writer.WriteLine(prefix + "namespace " + nameSpace);
                writer.WriteLine(prefix + "{");
            }

            for (int i = 0; i < node.Children.Count; i++) {
                this.Generate(node.Children[i], writer, prefix + (nameSpace.Length > 0 ? "\t" : ""));
            }

            if (nameSpace.Length > 0) {
                writer.WriteLine(prefix + "}");
            }
        }
        /// <summary>
        /// Each member takes the field's stored default as its value, e.g. field Red with default 2
        /// prints "Red = 2,"; C# accepts the trailing comma.
        /// </summary>
        private void GenerateEnumeration(TreeNode<EnclosingType> node, StreamWriter writer, string prefix) {
            DtdType type = node.Data.Type;
            writer.WriteLine(prefix + "public enum " + type._name);
            writer.WriteLine(prefix + "{");
            for (int i = 0; i < type._fields.Count; i++) {
                DtdField field = type._fields[i];
                writer.WriteLine(prefix + "\t" + field._name + " = " + field._defaultValue + ",");
            }
            writer.WriteLine(prefix + "}");
        }
        private void GenerateClass(TreeNode<EnclosingType> node, StreamWriter writer, string prefix) {
            DtdType type = node.Data.Type;
            // With base Bar and interfaces IA, IB the declaration reads "Foo : Bar, IA, IB"; with
            // no base the first interface opens with " : " instead.
            string parentType = type._parentType != null ? " : " + this.GetTypeName(type._parentType, node) : string.Empty;
            // Resolved from the type's own node, so the name is not qualified by its own scope.
            string typeName = this.GetTypeName(type, node);

            string declaration = "public ";
            declaration += type.IsInterface ? "interface" : type.IsStruct ? "struct" : "class";
            declaration += " " + typeName + parentType;
            for (int i = 0; i < type._interfaces.Count; i++) {
                if (i == 0) {
                    declaration += type._parentType != null ? ", " : " : ";
                } else {
                    declaration += ", ";
                }
                declaration += this.GetTypeName(type._interfaces[i], node);
            }
            if (type.IsStruct) {
                // The attribute carries its own line break plus prefix so it sits on its own line
                // at the declaration's indentation.
                declaration = "[TypeConverter(typeof(ValueTypeTypeConverter))]\r\n" + prefix + declaration;
            }

            writer.WriteLine(prefix + declaration);
            writer.WriteLine(prefix + "{");
            for (int i = 0; i < node.Children.Count; i++) {
                this.Generate(node.Children[i], writer, prefix + "\t");
            }
            for (int i = 0; i < type._fields.Count; i++) {
                DtdField field = type._fields[i];
                string fieldTypeName = this.GetTypeName(field._type, node);
                // Each field is emitted twice: as a public field under its serialized name, and as
                // a [GeneratedProperty] property named by DtdTools.GetPropertyName that reads and
                // writes that field.
                writer.WriteLine(prefix + "\t" + "public " + fieldTypeName + " " + field._name + ";");
                string propertyName = DtdTools.GetPropertyName(field._name);
                string property = "[" + GeneratedProperty + "] ";
                property += "public " + fieldTypeName + " " + propertyName;
                property += " { get { return " + field._name + "; } set { " + field._name + " = value; }}";
                writer.WriteLine(prefix + "\t" + property);
                writer.WriteLine();
            }
            writer.WriteLine(prefix + "}");
        }
        /// <summary>
        /// Returning early drops the node together with any nested types under it, since nested
        /// types are written only from inside GenerateClass.
        /// </summary>
        private void Generate(TreeNode<EnclosingType> node, StreamWriter writer, string prefix) {
            if (node.Data.Type == null) {
                GenerateNameSpace(node, writer, prefix);
                return;
            }
            DtdType type = node.Data.Type;

            string attributeAssembly = "[SourceAssembly(\"" + type._assembly + "\")]";
            // Types the binder already provides, and known built-in bind names, are not generated.
            // Closed generics are skipped too, since only their definitions are emitted. Enums are
            // found as the binder's Enum but are generated below.
            if (type._bindData != null && !type.IsEnum && this.Serializer.Binder.FindType(type._bindData) != null) {
                return;
            }

            if (type._bindName == DtdBinder.EnumerationName) {
                writer.WriteLine(prefix + attributeAssembly);
                this.GenerateEnumeration(node, writer, prefix);
                return;
            } else if (this.Serializer.Binder.FindDtdTypeByName(type._bindName) != null) {
                return;
            } else if (type.IsGenericParameter) {
                return;
            } else if (type.IsGeneric && !type.HasGenericParameters) {
                return;
            }

            writer.WriteLine(prefix + attributeAssembly);
            this.GenerateClass(node, writer, prefix);
        }

        /// <summary>
        /// Generic arguments are resolved recursively into "&lt;A, B&gt;", then enclosing types and
        /// namespace segments are prepended innermost first until one is reached that is
        /// enclosingTypeNode or one of its ancestors. Example: C nested in B inside namespace X.Y
        /// becomes "X.Y.B.C" when referenced from namespace Z, but "B.C" from inside Y.
        /// </summary>
        private string GetTypeName(DtdType type, TreeNode<EnclosingType> enclosingTypeNode) {
            string result = type._name;

            if (type._subTypes.Count > 0) {
                result += "<";
                for (int i = 0; i < type._subTypes.Count; i++) {
                    DtdType subType = type._subTypes[i];
                    result += this.GetTypeName(subType, enclosingTypeNode);
                    if (i != type._subTypes.Count - 1) {
                        result += ", ";
                    }
                }
                result += ">";
            }

            EnclosingType typeEnclosing = this.EnclosingTypes[type._index];
            typeEnclosing = typeEnclosing.Parent;
            for (; typeEnclosing != null; typeEnclosing = typeEnclosing.Parent) {
                TreeNode<EnclosingType> tmpEnclosingNode = enclosingTypeNode;
                bool endLoop = false;
                // Climbs from the current node toward the tree root, whose Data is null.
                while(tmpEnclosingNode != null && tmpEnclosingNode.Data != null) {
                    if (tmpEnclosingNode.Data == typeEnclosing) {
                        endLoop = true;
                        break;
                    }
                    tmpEnclosingNode = tmpEnclosingNode.Parent;
                }
                if (endLoop) {
                    break;
                }
                string parentTypeName = typeEnclosing.Type != null ? typeEnclosing.Type._name : typeEnclosing.NameSpace;
                if (parentTypeName.Length > 0) {
                    result = parentTypeName + "." + result;
                }
            }

            return result;
        }
    }
}
