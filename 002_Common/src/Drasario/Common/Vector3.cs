/// <summary>
/// Delegate for an asynchronous operation.
/// </summary>
/// <returns>The enumerator.</returns>
/// <param name="operation">Operation.</param>
public delegate System.Collections.IEnumerator AsyncOperationDelegate( IAsyncOperation operation );

/// <summary>
/// Delegate for callbacks on <see cref="IAsyncOperation"/>
/// </summary>
/// <param name="operation">Operation.</param>
public delegate void AsyncOperationEvent( IAsyncOperation operation );

namespace Drasario.Common
{
	/// <summary>
	/// Axes available.
	/// </summary>
	public enum Axis
	{
		Lateral,
		Vertical,
		Longitudinal,
		
		/// <summary>
		/// Count gives the number of real axes and is not an axis itself.
		/// </summary>
		Count
	}
}
