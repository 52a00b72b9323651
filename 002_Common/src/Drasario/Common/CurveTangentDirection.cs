namespace Drasario.Common
{
	/// <summary>
	/// Curve tangent direction.
	/// </summary>
	public enum CurveTangentDirection 
	{
		/// <summary>
		/// Which side of a key a tangent belongs to.
		/// </summary>
		Left,
		Right
	}
}
