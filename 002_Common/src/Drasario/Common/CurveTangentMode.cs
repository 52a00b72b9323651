namespace Drasario.Common
{
	/// <summary>
	/// Curve tangent mode.
	/// </summary>
	public enum CurveTangentMode
	{
		/// <summary>
		/// How a curve tangent is computed or edited.
		/// </summary>
		Editable,
		Smooth,
		Linear,
		Stepped
	}
}
