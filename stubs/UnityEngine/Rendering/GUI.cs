// Stands in for the Unity engine's immediate GUI (GUI, GUISkin, GUIStyle, GUIContent): the colours and
// switches are held, sizes are estimated, nothing is drawn and no button is ever pressed.
namespace UnityEngine
{
	public static partial class GUI
	{
		public static Color color { get; set; } = Color.white;
		public static Color contentColor { get; set; } = Color.white;
		public static Color backgroundColor { get; set; } = Color.white;
		public static bool enabled { get; set; } = true;
		public static GUISkin skin { get; set; } = new GUISkin();

		public static void Label(Rect position, string text) { }

		public static bool Button(Rect position, string text) { return false; }

		public static string TextArea(Rect position, string text, GUIStyle style) { return text; }
	}

	public partial class GUISkin
	{
		public GUIStyle button { get; set; } = new GUIStyle();
	}

	public partial class GUIStyle
	{
		public bool richText { get; set; }

		/// <summary>An estimate: 7 pixels a character and one 20-pixel line.</summary>
		public Vector2 CalcSize(GUIContent content)
		{
			int length = content != null && content.text != null ? content.text.Length : 0;
			return new Vector2(length * 7f + 8f, 20f);
		}
	}

	public partial class GUIContent
	{
		public GUIContent(string text) { this.text = text; }

		public string text { get; set; }
	}
}
