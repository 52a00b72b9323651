/*
 * Four dynamics lifecycle states, from activation to deactivated, then Count.
 */
namespace Drasario.Vehicle
{
	public enum DynamicsState
	{
		#region Enumerations
		Activation,
		Activated,
		Deactivation,
		Deactivated,

		Count
		#endregion
	}
}
