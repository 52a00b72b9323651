// Stands in for the Unity engine's WWWForm: fields alone are sent url-encoded, with binary data the
// form is multipart/form-data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public partial class WWWForm
	{
		readonly List<string> _names = new List<string>();
		readonly List<byte[]> _contents = new List<byte[]>();
		readonly List<string> _fileNames = new List<string>();
		readonly List<string> _mimeTypes = new List<string>();
		readonly string _boundary = "----" + Guid.NewGuid().ToString("N");
		bool _multipart;

		public void AddField(string fieldName, string value)
		{
			Add(fieldName, Encoding.UTF8.GetBytes(value), null, null);
		}

		/// <summary>Without a file name the data is sent as "file.dat", without a type as application/octet-stream.</summary>
		public void AddBinaryData(string fieldName, byte[] contents, string fileName = null, string mimeType = null)
		{
			_multipart = true;
			Add(fieldName, contents, fileName ?? "file.dat", mimeType ?? "application/octet-stream");
		}

		void Add(string name, byte[] contents, string fileName, string mimeType)
		{
			_names.Add(name);
			_contents.Add(contents);
			_fileNames.Add(fileName);
			_mimeTypes.Add(mimeType);
		}

		public Dictionary<string, string> headers
		{
			get
			{
				Dictionary<string, string> h = new Dictionary<string, string>();
				h["Content-Type"] = _multipart ? "multipart/form-data; boundary=\"" + _boundary + "\"" : "application/x-www-form-urlencoded";
				return h;
			}
		}

		public byte[] data
		{
			get
			{
				MemoryStream body = new MemoryStream();
				for (int i = 0; i < _names.Count; i++)
				{
					if (!_multipart)
					{
						// Spaces are written as %20 here, where Unity's form writes them as '+';
						// both decode to the same form fields.
						Write(body, (i > 0 ? "&" : "") + Uri.EscapeDataString(_names[i]) + "=" + Uri.EscapeDataString(Encoding.UTF8.GetString(_contents[i])));
						continue;
					}
					Write(body, "--" + _boundary + "\r\nContent-Disposition: form-data; name=\"" + _names[i] + "\"");
					if (_fileNames[i] != null)
					{
						Write(body, "; filename=\"" + _fileNames[i] + "\"\r\nContent-Type: " + _mimeTypes[i]);
					}
					Write(body, "\r\n\r\n");
					body.Write(_contents[i], 0, _contents[i].Length);
					Write(body, "\r\n");
				}
				if (_multipart)
				{
					Write(body, "--" + _boundary + "--\r\n");
				}
				return body.ToArray();
			}
		}

		static void Write(MemoryStream stream, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}
	}
}
