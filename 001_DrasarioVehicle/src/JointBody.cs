/*
 * Indexes a joint's first and second bodies; Count is two.
 */
namespace Drasario.Vehicle
{
	public enum JointBody
	{
		First,
		Second,

		Count
	}
}
