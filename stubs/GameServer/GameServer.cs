// Stands in for the game's HTTP server, which is not part of these scripts: a plain server on
// 127.0.0.1 that answers each request from what it is sent. The posted fields and files (or the
// query of a GET) come back as a multipart reply in the form the network part's
// HttpMultipartParser reads; a request whose "compressed" cookie says Fields gets a gzipped reply
// with the same cookie, one that says Binaries gets its files back gzipped. "?status=N" answers
// with status N, "?delay=MS" waits before answering.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GameServer
{
	public class StandInServer : IDisposable
	{
		readonly HttpListener _listener = new HttpListener();

		public int Port { get; private set; }

		/// <summary>The base URL, http://127.0.0.1:PORT/</summary>
		public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

		/// <summary>Starts listening on 127.0.0.1:port; port 0 takes a free one.</summary>
		public StandInServer(int port)
		{
			if (port == 0)
			{
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			Port = port;
			_listener.Prefixes.Add(Url);
			_listener.Start();
			Task.Run(Accept);
		}

		public void Dispose()
		{
			_listener.Close();
		}

		async Task Accept()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await _listener.GetContextAsync();
				}
				catch (Exception)
				{
					return;
				}
				_ = Task.Run(() => Answer(context));
			}
		}

		void Answer(HttpListenerContext context)
		{
			try
			{
				HttpListenerRequest request = context.Request;
				HttpListenerResponse response = context.Response;
				Console.WriteLine("[server] " + request.HttpMethod + " " + request.RawUrl);

				string delay = request.QueryString["delay"];
				if (delay != null)
				{
					Thread.Sleep(int.Parse(delay));
				}

				string status = request.QueryString["status"];
				if (status != null)
				{
					response.StatusCode = int.Parse(status);
					Send(response, Encoding.UTF8.GetBytes("status " + status));
					return;
				}

				byte[] body;
				using (MemoryStream ms = new MemoryStream())
				{
					request.InputStream.CopyTo(ms);
					body = ms.ToArray();
				}
				string compressed = Cookie(request.Headers["Cookie"], "compressed");
				List<Part> parts = ReadParts(request, body);
				foreach (Part part in parts)
				{
					if (part.FileName != null && compressed != null)
					{
						part.Content = Gunzip(part.Content);
						// The gzipped parameter field came as a file: it goes back as the field.
						if (compressed == "Fields")
						{
							part.FileName = null;
						}
					}
				}

				string boundary = "--reply" + Guid.NewGuid().ToString("N");
				MemoryStream reply = new MemoryStream();
				for (int i = 0; i < parts.Count; i++)
				{
					Part part = parts[i];
					if (part.FileName == null)
					{
						Write(reply, boundary + "\r\nContent-Disposition: form-data; name=\"" + part.Name + "\"\r\n\r\n");
						reply.Write(part.Content, 0, part.Content.Length);
						Write(reply, "\r\n");
					}
					else
					{
						// As the parser reads it: the content right after the Content-Type line,
						// up to the next boundary.
						bool gzip = compressed == "Binaries";
						byte[] content = gzip ? Gzip(part.Content) : part.Content;
						Write(reply, boundary + "\r\nContent-Disposition: form-data; name=\"" + part.Name + "\"; filename=\"" + part.FileName +
							"\"; version=\"1\"; uid=\"" + i + "\"; category=\"" + part.Name + "\"" + (gzip ? "; compressed=\"Binaries\"" : "") +
							"\r\nContent-Type: application/octet-stream\r\n");
						reply.Write(content, 0, content.Length);
					}
				}
				Write(reply, boundary + "--\r\n");

				byte[] answer = reply.ToArray();
				response.ContentType = "multipart/form-data; boundary=" + boundary.Substring(2);
				if (compressed == "Fields")
				{
					response.Headers.Add("Set-Cookie", "compressed=Fields");
					answer = Gzip(answer);
				}
				Send(response, answer);
			}
			catch (Exception e)
			{
				Console.WriteLine("[server] " + e.Message);
				try
				{
					context.Response.StatusCode = 500;
					context.Response.Close();
				}
				catch (Exception)
				{
				}
			}
		}

		class Part
		{
			public string Name;
			public string FileName;
			public byte[] Content;
		}

		static List<Part> ReadParts(HttpListenerRequest request, byte[] body)
		{
			List<Part> parts = new List<Part>();
			string type = request.ContentType ?? "";
			if (type.StartsWith("multipart/form-data"))
			{
				string boundary = "--" + type.Substring(type.IndexOf("boundary=") + 9).Trim('"');
				byte[] separator = Encoding.ASCII.GetBytes(boundary);
				int start = IndexOf(body, separator, 0);
				while (start >= 0)
				{
					start += separator.Length;
					int end = IndexOf(body, separator, start);
					if (end < 0)
					{
						break;
					}
					// Between "--boundary\r\n" and "\r\n--boundary": headers, a blank line, the content.
					int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
					string headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
					Part part = new Part();
					part.Name = Attribute(headers, "name");
					part.FileName = Attribute(headers, "filename");
					part.Content = new byte[end - 2 - (headerEnd + 4)];
					Array.Copy(body, headerEnd + 4, part.Content, 0, part.Content.Length);
					parts.Add(part);
					start = end;
				}
			}
			else
			{
				string query = type.StartsWith("application/x-www-form-urlencoded") ? Encoding.UTF8.GetString(body) : request.Url.Query.TrimStart('?');
				foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
				{
					string[] kv = pair.Split('=', 2);
					Part part = new Part();
					part.Name = WebUtility.UrlDecode(kv[0]);
					part.Content = Encoding.UTF8.GetBytes(kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "");
					parts.Add(part);
				}
			}
			return parts;
		}

		static string Attribute(string headers, string name)
		{
			string key = " " + name + "=\"";
			int i = headers.IndexOf(key);
			if (i < 0)
			{
				return null;
			}
			i += key.Length;
			return headers.Substring(i, headers.IndexOf('"', i) - i);
		}

		static string Cookie(string header, string name)
		{
			if (header != null)
			{
				foreach (string cookie in header.Split(';'))
				{
					string[] kv = cookie.Trim().Split('=', 2);
					if (kv.Length == 2 && kv[0] == name)
					{
						return kv[1];
					}
				}
			}
			return null;
		}

		static int IndexOf(byte[] data, byte[] pattern, int from)
		{
			for (int i = from; i <= data.Length - pattern.Length; i++)
			{
				int j = 0;
				while (j < pattern.Length && data[i + j] == pattern[j])
				{
					j++;
				}
				if (j == pattern.Length)
				{
					return i;
				}
			}
			return -1;
		}

		static byte[] Gzip(byte[] data)
		{
			MemoryStream ms = new MemoryStream();
			using (GZipStream gz = new GZipStream(ms, CompressionLevel.Optimal))
			{
				gz.Write(data, 0, data.Length);
			}
			return ms.ToArray();
		}

		static byte[] Gunzip(byte[] data)
		{
			MemoryStream ms = new MemoryStream();
			using (GZipStream gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
			{
				gz.CopyTo(ms);
			}
			return ms.ToArray();
		}

		static void Write(MemoryStream stream, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}

		static void Send(HttpListenerResponse response, byte[] body)
		{
			response.ContentLength64 = body.Length;
			response.OutputStream.Write(body, 0, body.Length);
			response.Close();
		}

		/// <summary>dotnet run --project stubs/GameServer -- PORT: serves until Ctrl+C.</summary>
		public static int Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 8085;
			using (StandInServer server = new StandInServer(port))
			{
				Console.WriteLine("Stand-in game server on " + server.Url + " (Ctrl+C to stop)");
				Thread.Sleep(Timeout.Infinite);
			}
			return 0;
		}
	}
}
