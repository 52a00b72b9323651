/*
 * Marks a shaft anchor as input or output; Count is two.
 */
namespace Drasario.Vehicle
{
	public enum ShaftAnchorType
	{
		Input,
		Output,

		Count
	}
}
