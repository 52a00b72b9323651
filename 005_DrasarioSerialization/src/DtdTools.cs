/*
 * Static reflection and list helpers. They resize untyped lists, find the base type, generic
 * definition or interface that links two types, list directly declared interfaces, look up
 * attributes by name or by type, and turn field names into property names. Because the class
 * derives from DtdSerializerCache, its static serialize helpers are also reachable through
 * DtdTools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Drasario.Serialization {
    public class DtdTools : DtdSerializerCache {

        public static void Resize<T>(System.Collections.IList list, int newSize, T defaultValue) {
            int current = list.Count;
            // Shrinks by removing items from the end and grows by appending defaultValue. A list
            // of 5 resized to 3 loses its last two items; a list of 3 resized to 5 gains two
            // copies of defaultValue.
            if (newSize < current) {
                for (int i = 0; i < current - newSize; ++i)
                    list.RemoveAt(list.Count - 1);
            } else if (newSize > current) {
                for (int i = 0; i < newSize - current; ++i)
                    list.Add(defaultValue);
            }
        }

        /// <summary>
        /// Returns the type through which extendType satisfies baseType, in this order: baseType
        /// itself when it is directly assignable; extendType when baseType is a matching open
        /// generic definition; otherwise the first interface that fits, found depth-first through
        /// each interface's own interfaces; or null.
        /// </summary>
        public static Type IsAssignableFrom(Type extendType, Type baseType) {
            if (baseType.IsAssignableFrom(extendType))
                return baseType;
            // For example, List<int> against List<> reaches this check and returns List<int>,
            // because List<> is not assignable from List<int> itself.
            if (baseType.IsGenericTypeDefinition && extendType.IsGenericType
                    && baseType.IsAssignableFrom(extendType.GetGenericTypeDefinition()))
                return extendType;
            if (extendType.IsGenericParameter)
                return null;
            Type[] intfTypes = extendType.GetInterfaces();
            for (int i = 0, imax = intfTypes.Length; i < imax; ++i) {
                if (baseType.IsAssignableFrom(intfTypes[i]))
                    return intfTypes[i];
                Type check = IsAssignableFrom(intfTypes[i], baseType);
                if (check != null)
                    return check;
            }
            return null;
        }

        public static IEnumerable<Type> GetInterfacesDeclareOnly(Type type) {
            if (type.IsGenericParameter)
                return new Type[0];
            Type[] intfTypes = type.GetInterfaces();
            // Drops every interface that some other listed interface already extends. A type
            // implementing IList<T> keeps IList<T> but loses ICollection<T> and IEnumerable<T>.
            return intfTypes.Except(intfTypes.SelectMany(t => t.GetInterfaces()));
        }

        public static bool HasAttribute(MemberInfo memberInfo, string name) {
            // Only the simple type name is compared, so same-named attributes from any namespace
            // match; inherited attributes are included.
            object[] attributes = memberInfo.GetCustomAttributes(true);
            foreach (object attribute in attributes) {
                if (attribute.GetType().Name == name)
                    return true;
            }
            return false;
        }

        public static T GetAttribute<T>(Type type) where T : System.Attribute {
            // Unlike HasAttribute, this does not search inherited attributes; it returns the first
            // instance of T or of a subclass of T, or null.
            object[] attributes = type.GetCustomAttributes(false);
            foreach (object attribute in attributes) {
                T match = attribute as T;
                if (match != null)
                    return match;
            }
            return null;
        }

        public static void LogError(string message) {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Turns a field name into a property name. '_count' and 'count' both become 'Count', while
        /// a name whose first character is unchanged by ToUpper, such as 'Count' or '1x', gets the
        /// prefix 'Property_'. An empty name, or the name '_' alone, throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static string GetPropertyName(string fieldName) {
            if (fieldName[0] == '_') {
                fieldName = fieldName[1].ToString().ToUpper() + fieldName.Substring(2);
            } else {
                string upper = fieldName[0].ToString().ToUpper();
                if (fieldName[0] == upper[0]) {
                    fieldName = "Property_" + fieldName;
                } else {
                    fieldName = upper + fieldName.Substring(1);
                }
            }
            return fieldName;
        }

    }

}
