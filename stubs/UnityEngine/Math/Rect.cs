// Stands in for the Unity engine's Rect: a 2D rectangle from x, y, width and height.
namespace UnityEngine
{
	public partial struct Rect
	{
		float m_XMin;
		float m_YMin;
		float m_Width;
		float m_Height;

		public Rect(float x, float y, float width, float height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }
	}
}
