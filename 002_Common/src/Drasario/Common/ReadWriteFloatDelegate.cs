using System;

namespace Drasario.Common
{
	/// <summary>
	/// Delegate for Read float.
	/// </summary>
	public delegate float ReadFloatDelegate();
	
	/// <summary>
	/// Delegate for Write float.
	/// </summary>
	public delegate void WriteFloatDelegate( float value );
}
