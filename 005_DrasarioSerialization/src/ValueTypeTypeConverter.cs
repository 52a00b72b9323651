/*
 * Lets property editors expand an object and rebuild it. CreateInstance makes a new object of the
 * edited property's type, then sets each supplied value on the writable property of the same name
 * after converting it with Convert.ChangeType.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Drasario.Serialization {
    public class ValueTypeTypeConverter : ExpandableObjectConverter {

        public override bool GetCreateInstanceSupported(ITypeDescriptorContext context) {
            return true;
        }

        public override object CreateInstance(ITypeDescriptorContext context, System.Collections.IDictionary propertyValues) {
            if (propertyValues == null)
                throw new ArgumentNullException();

            // The property's type needs a public parameterless constructor, or Activator throws.
            var instance = System.Activator.CreateInstance(context.PropertyDescriptor.PropertyType);
            foreach (var v in propertyValues) {
                var entry = (System.Collections.DictionaryEntry)v;
                var prop = context.PropertyDescriptor.PropertyType.GetProperty(entry.Key.ToString());
                // Keys with no matching writable property are ignored; values are converted to the
                // property instance and may throw if the conversion fails.
                if (prop != null && prop.CanWrite) {
                    prop.SetValue(instance, System.Convert.ChangeType(entry.Value, prop.PropertyType), null);
                }
            }
            return instance;
        }

    }

}
