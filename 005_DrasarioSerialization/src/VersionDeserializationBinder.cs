using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Drasario.Serialization
{
	/// <summary>
	/// Binds a stored type to the type of that name in this assembly, whatever version wrote it.
	/// </summary>
	public sealed class VersionDeserializationBinder : SerializationBinder
	{
		public override Type BindToType(string assemblyName, string typeName)
		{
			return Type.GetType(String.Format("{0}, {1}", typeName, Assembly.GetExecutingAssembly().FullName));
		}
	}
}
