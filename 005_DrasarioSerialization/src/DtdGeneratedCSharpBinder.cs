/*
 * Resolves serializer type descriptions to runtime types by composing an assembly-qualified name
 * and, if Type.GetType fails, searching every loaded assembly for the bare name.
 */
using System;
using System.Reflection;
using Object = UnityEngine.Object;

namespace Drasario.Serialization
{
	public class DtdGeneratedCSharpBinder : DtdCSharpBinder
	{
		public static Assembly Assembly;

		public override string ComposeTypeFullName(DtdType type)
		{
			var nameSpace = string.Empty;
			if (type._nameSpace.Length != 0)
			{
				nameSpace = type._nameSpace + DtdBinder.NameSpaceSeparator;
			}

			var name = nameSpace +
					   GetEnclosingTypeNames(type) +
					   type._name + GetGenericName(type)
				;

			// An empty namespace also takes this branch. Namespaces beginning with System keep
			// their recorded assembly, while all others are tied to Assembly, or to this binder's
			// own assembly when Assembly is null.
			if (!nameSpace.StartsWith("System"))
			{
				// use the assembly that the serializer is defined in
				if (Assembly == null)
					name += DtdBinder.GroupSeparator + typeof(DtdGeneratedCSharpBinder).Assembly.GetName().Name;
				else name += DtdBinder.GroupSeparator + " " + Assembly.GetName().Name;
			}
			else
			{
				name += DtdBinder.GroupSeparator + " " + type._assembly;
			}

			return name;
		}

		public override object GetBindTypeByFullName(DtdType type)
		{
			var name = ComposeTypeFullName(type);
			var t = Type.GetType(name);
			if (t == null)
			{
				var sep = name.LastIndexOf(DtdBinder.GroupSeparator);
				var shortName = sep < 0 ? name : name.Substring(0, sep);
				// The first loaded assembly that defines the name wins; null is returned if none
				// does.
				foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
				{
					t = a.GetType(shortName);
					if (t != null) break;
				}
			}
			return t;
		}
	}
}
