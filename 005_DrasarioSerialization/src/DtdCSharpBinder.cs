/*
 * Maps the serializer's abstract type and field descriptions onto .NET reflection: bind data held
 * as object are Type and FieldInfo instances, and each override casts them back. Field lists are
 * gathered by reflection and cached per Type. Type names are split into name, namespace, enclosing
 * type and assembly, and instances are created with or without running a constructor. WriteField
 * and ReadField are the per-field IO delegates; they move values between a container and the field
 * type's own reader or writer.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

namespace Drasario.Serialization
{
	public class DtdCSharpBinder : DtdBaseCSharpBinder
	{
		/// <summary>
		/// Two caches keyed by Type, one holding all instance fields including inherited ones and
		/// one holding only fields declared on the type itself; entries are never removed.
		/// </summary>
		private Dictionary<object, List<object>> _typesToFields;
		private Dictionary<object, List<object>> _typesToFieldsDeclareOnly;
		public string DefaultAssembly = "Assembly-CSharp";

		public DtdCSharpBinder()
		{
			_typesToFields = new Dictionary<object, List<object>>();
			_typesToFieldsDeclareOnly = new Dictionary<object, List<object>>();

			AddPrimitiveTypes();
			AddStringType();
			AddEnumType();
			AddListType();
			AddDictionaryType();
			AddDateTime();
		}

		public override DtdWriteField GetFieldWriter()
		{
			return new DtdWriteField(WriteField);
		}

		public override DtdReadField GetFieldReader()
		{
			return new DtdReadField(ReadField);
		}

		public override object GetInstanceType(object instance)
		{
			return instance.GetType();
		}

		public override bool IsIsAssignableFrom(object bindHeritedType, object bindBaseType)
		{
			return DtdTools.IsAssignableFrom((Type)bindHeritedType, (Type)bindBaseType) != null;
		}

		public override object GetGenericDefinition(object bindType)
		{
			return ((Type)bindType).GetGenericTypeDefinition();
		}

		public override object GetBindTypeByFullName(DtdType type)
		{
			return Type.GetType(ComposeTypeFullName(type));
		}

		public override object CreateInstance(DtdType type)
		{
			var t = (Type)type._bindData;
			// String has no parameterless constructor, so it is special-cased to an empty string.
			if (t == typeof(string)) return string.Empty;
			// GetConstructor with EmptyTypes finds only a public parameterless constructor; other
			// types go to GetUninitializedObject, which runs no constructor or field initializers,
			// leaving every field zeroed.
			if (t.IsValueType || (t.GetConstructor(Type.EmptyTypes) != null))
            {
                return Activator.CreateInstance((Type)type._bindData);
            }
            else
            {
                return FormatterServices.GetUninitializedObject((Type) type._bindData);
            }
        }

		public override List<object> GetFields(object bindType, bool declareOnly)
		{
			List<object> fields;
			var fieldsCache = declareOnly ? _typesToFieldsDeclareOnly : _typesToFields;
			if (fieldsCache.TryGetValue(bindType, out fields))
            {
                return fields;
            }
			
			fields = new List<object>();
			// The empty list is cached before it is filled, so the cached list and the returned
			// list are the same instance.
			fieldsCache.Add(bindType, fields);

			var t = (Type)bindType;
			BindingFlags flags;

			if (t.IsEnum)
            {
                // For an enum, the public static fields are its named members, which GetField
                // turns into integer entries.
                flags = BindingFlags.Public | BindingFlags.Static;
            }
            else
            {
                flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                if (declareOnly) flags |= BindingFlags.DeclaredOnly;
            }

			var infos = t.GetFields(flags);
			for (var i = 0; i < infos.Length; i++)
			{
				fields.Add(infos[i]);
			}

			return fields;
		}

		public override void GetField(object container, object field, out object type, out string name, out int defaultValue)
		{
			var t = (Type)container;
			var fieldInfo = (FieldInfo)field;
			name = fieldInfo.Name;

			if (t.IsEnum)
			{
				type = typeof(int);
				// The member's constant becomes its default value; for example, a member declared
				// as 3 gives 3. An underlying value outside the int range, such as a large ulong,
				// makes Convert.ToInt32 throw OverflowException.
				defaultValue = Convert.ToInt32(fieldInfo.GetRawConstantValue());
			}
			else
			{
				type = fieldInfo.FieldType;
				defaultValue = 0;
			}
		}

		public virtual bool AcceptType(Type type)
		{
			// Rejecting object, System and Unity types trims inherited bases and interfaces unless
			// FindType already knows the type; a null FullName, as for a generic parameter, also
			// rejects.
			if (typeof(object) == type) return false;

			if (FindType(type) != null) return true;
			if (type.FullName == null) return false;
			if (type.FullName.StartsWith("System.")) return false;
			if (type.FullName.StartsWith("Unity")) return false;
			return true;
		}

		public override object GetParentType(object bindType)
		{
			var t = ((Type)bindType).BaseType;
			if (t == null) return null;
			// For example, a class deriving directly from UnityEngine.MonoBehaviour reports no
			// parent when FindType does not know that base, since its name starts with Unity.
			if (!AcceptType(t)) return null;
			return t;
		}

		public override List<object> GetInterfaces(object bindType)
		{
			var interfaces = DtdTools.GetInterfacesDeclareOnly((Type)bindType);
			var result = new List<object>();

			foreach (var i in interfaces)
                if (AcceptType(i))
                    result.Add(i);

			return result;
		}

		public override DtdTypeFlags GetFlags(object bindType)
		{
			var t = (Type)bindType;
			return DtdTypeFlags.None
				   | (t.IsInterface ? DtdTypeFlags.Interface : DtdTypeFlags.None)
				   | (t.IsGenericType ? DtdTypeFlags.Generic : DtdTypeFlags.None)
				   | (t.IsGenericTypeDefinition ? DtdTypeFlags.GenericDefinition : DtdTypeFlags.None)
				   | (t.IsGenericParameter ? DtdTypeFlags.GenericParameter : DtdTypeFlags.None)
				   | (t.IsValueType ? DtdTypeFlags.ValueType : DtdTypeFlags.None)
				   | (t.IsEnum ? DtdTypeFlags.Enum : DtdTypeFlags.None)
				   | (t.IsPrimitive ? DtdTypeFlags.Primitive : DtdTypeFlags.None)
				   | (t == typeof(string) ? DtdTypeFlags.String : DtdTypeFlags.None)
				   | (t.IsSerializable ? DtdTypeFlags.Serializable : DtdTypeFlags.None)
				;
		}

		public override bool IsSerializable(DtdField field, bool read)
		{
			var fieldInfo = (FieldInfo)field._bindData;
			// A field counts when it is public or marked DtdSerializeField; DontRead excludes it
			// only when reading, so the field is still written.
			return (fieldInfo.IsPublic || fieldInfo.IsDefined(typeof(DtdSerializeField), true))
				&& (read ? !fieldInfo.IsDefined(typeof(DontRead), true) : true);

		}

		public static void WriteField(BinaryWriter stream, DtdField field, object container)
		{
			var fieldValue = ((FieldInfo)field._bindData).GetValue(container);
			field._type._writerReference(stream, field._type, fieldValue);
		}

		public static void ReadField(BinaryReader stream, DtdField field, ref object container)
		{
			var fieldInfo = (FieldInfo)field._bindData;
			// The current value is read first and passed by ref, so the type's reader can fill an
			// existing object or replace it; SetValue then stores the result, which for a boxed
			// struct container updates that box.
			var value = fieldInfo.GetValue(container);
			field._type._readerReference(stream, field._type, ref value);
			fieldInfo.SetValue(container, value);
		}

		public override List<object> GetSubTypes(object bindType)
		{
			var t = (Type)bindType;
			var subtypes = new List<object>();
			var gentypes = t.GetGenericArguments();
            for (var i = 0; i < gentypes.Length; i++) subtypes.Add(gentypes[i]);
			return subtypes;
		}

		public override void DecomposeTypeName(object bindType, out string name, out string nameSpace, out object enclosingType, out string assembly)
		{
			var t = (Type)bindType;
			name = t.Name;

			// Cuts the generic marker suffix, then everything up to the last namespace separator,
			// so only the bare type name remains.
			var genericIndex = name.LastIndexOf(DtdBinder.GenericPrefix);
			if (genericIndex >= 0) name = name.Substring(0, genericIndex);

			var lastPeriodIndex = name.LastIndexOf(DtdBinder.NameSpaceSeparator);
			if (lastPeriodIndex >= 0) name = name.Substring(lastPeriodIndex + 1);

			nameSpace = t.Namespace == null ? string.Empty : t.Namespace;
			enclosingType = t.DeclaringType;

			var at = DtdTools.GetAttribute<SourceAssembly>(t);
			if (at != null)
			{
				assembly = at.Name;
			}
			else
			{
				assembly = t.Assembly.GetName().Name;
				if (assembly.Contains(DtdCSharpCodeGenerator.GeneratedAssembly)) assembly = DefaultAssembly;
			}
		}

		public override void CheckComposeTypeName(DtdType type)
		{
			// Round-trip check: the composed name must resolve back to the same Type. Types with a
			// null FullName, generic definitions and types that DtdSerializer.IsSystem reports are
			// not checked.
			var checkType = Type.GetType(ComposeTypeFullName(type));

			if (
				(Type)type._bindData != checkType
				&& ((Type) type.BindData).FullName != null
				&& !type.IsGenericDefinition
				&& !DtdSerializer.IsSystem(type)
			)
			{
				DtdTools.LogError("Failed to compose type name " + ((Type) type._bindData).AssemblyQualifiedName);
			}
		}
	}

}
