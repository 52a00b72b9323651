/*
 * Describe TGA pixel transfer direction and which image corner receives the first pixel.
 */
namespace Drasario.Graphics
{
	public enum HorizontalTransferOrder
	{
		UNKNOWN = -1,
		RIGHT,
		LEFT
	}

	public enum VerticalTransferOrder
	{
		UNKNOWN = -1,
		BOTTOM,
		TOP
	}
	public enum FirstPixelDestination
	{
		UNKNOWN,
		TOP_LEFT,
		TOP_RIGHT,
		BOTTOM_LEFT,
		BOTTOM_RIGHT
	}
}
