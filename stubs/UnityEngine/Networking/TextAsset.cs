// Stands in for the Unity engine's TextAsset: a text file shipped with the game.
namespace UnityEngine
{
	public partial class TextAsset : Object
	{
		readonly string _text;

		public TextAsset(string text)
		{
			_text = text;
		}

		public string text { get { return _text; } }
	}
}
