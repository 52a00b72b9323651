// Stands in for SimpleJSON (namespace JSON): JSONNode, JSONClass, JSONArray and the string node,
// only what the scripts call, writing real JSON text.
using System.Collections.Generic;
using System.Text;

namespace JSON
{
	/// <summary>A JSON value; ToString gives its JSON text.</summary>
	public abstract class JSONNode
	{
		public static implicit operator JSONNode(string value)
		{
			return new JSONData(value);
		}

		internal static string Quote(string text)
		{
			StringBuilder sb = new StringBuilder("\"");
			foreach (char c in text)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
						else sb.Append(c);
						break;
				}
			}
			return sb.Append('"').ToString();
		}
	}

	/// <summary>A string value.</summary>
	public class JSONData : JSONNode
	{
		private string _value;

		public JSONData(string value)
		{
			_value = value;
		}

		public override string ToString()
		{
			return Quote(_value);
		}
	}

	/// <summary>A JSON object: keys in the order they were first set.</summary>
	public class JSONClass : JSONNode
	{
		private List<KeyValuePair<string, JSONNode>> _members = new List<KeyValuePair<string, JSONNode>>();

		public JSONNode this[string key]
		{
			get
			{
				int i = _members.FindIndex(m => m.Key == key);
				return i < 0 ? null : _members[i].Value;
			}
			set
			{
				int i = _members.FindIndex(m => m.Key == key);
				if (i < 0) _members.Add(new KeyValuePair<string, JSONNode>(key, value));
				else _members[i] = new KeyValuePair<string, JSONNode>(key, value);
			}
		}

		public override string ToString()
		{
			List<string> members = new List<string>();
			foreach (KeyValuePair<string, JSONNode> m in _members)
			{
				members.Add(Quote(m.Key) + ":" + (m.Value == null ? "null" : m.Value.ToString()));
			}
			return "{" + string.Join(",", members) + "}";
		}
	}

	/// <summary>A JSON array.</summary>
	public class JSONArray : JSONNode
	{
		private List<JSONNode> _items = new List<JSONNode>();

		public void Add(JSONNode item)
		{
			_items.Add(item);
		}

		public override string ToString()
		{
			List<string> items = new List<string>();
			foreach (JSONNode item in _items)
			{
				items.Add(item == null ? "null" : item.ToString());
			}
			return "[" + string.Join(",", items) + "]";
		}
	}
}
