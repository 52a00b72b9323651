// Stands in for the Unity engine's WWW: http(s):// through System.Net.Http and file:// from disk, on a
// background task; the scripts poll isDone and the progress values once per frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
	public partial class WWW : IDisposable
	{
		// One client for every WWW; cookies are sent only as the scripts set them in the headers.
		static readonly System.Net.Http.HttpClient _client = new System.Net.Http.HttpClient(new HttpClientHandler { UseCookies = false });

		readonly CancellationTokenSource _cancel = new CancellationTokenSource();
		readonly Dictionary<string, string> _responseHeaders = new Dictionary<string, string>();
		volatile bool _isDone;
		volatile float _uploadProgress;
		volatile int _bytesDownloaded;
		long _contentLength = -1;
		byte[] _bytes = new byte[0];
		string _error;

		/// <summary>A GET request (or a file read for file:// URLs).</summary>
		public WWW(string url) : this(url, null, null)
		{
		}

		/// <summary>A POST of postData with the given headers.</summary>
		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			Task.Run(() => Run(url, postData, headers));
		}

		public bool isDone { get { return _isDone; } }

		/// <summary>The error text, "404 Not Found" for an HTTP error status; null when none.</summary>
		public string error { get { return _isDone ? _error : null; } }

		public byte[] bytes { get { return _isDone ? _bytes : new byte[0]; } }

		public string text { get { return Encoding.UTF8.GetString(bytes); } }

		public int bytesDownloaded { get { return _bytesDownloaded; } }

		/// <summary>1 once the request is sent.</summary>
		public float uploadProgress { get { return _uploadProgress; } }

		/// <summary>The part of the body read so far, 1 when done.</summary>
		public float progress
		{
			get
			{
				if (_isDone) return 1f;
				long length = Interlocked.Read(ref _contentLength);
				return length > 0 ? (float)_bytesDownloaded / length : 0f;
			}
		}

		/// <summary>The reply headers, with "STATUS" holding the status line as the engine gives it.</summary>
		public Dictionary<string, string> responseHeaders
		{
			get { return _isDone ? _responseHeaders : new Dictionary<string, string>(); }
		}

		public void Dispose()
		{
			_cancel.Cancel();
		}

		async Task Run(string url, byte[] postData, Dictionary<string, string> headers)
		{
			try
			{
				Uri uri = new Uri(url);
				if (uri.IsFile)
				{
					_uploadProgress = 1f;
					_bytes = await File.ReadAllBytesAsync(uri.LocalPath, _cancel.Token);
					_bytesDownloaded = _bytes.Length;
					return;
				}

				HttpRequestMessage request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, uri);
				if (postData != null)
				{
					request.Content = new ByteArrayContent(postData);
				}
				if (headers != null)
				{
					foreach (KeyValuePair<string, string> header in headers)
					{
						if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value) && request.Content != null)
						{
							request.Content.Headers.Remove(header.Key);
							request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
						}
					}
				}

				using (HttpResponseMessage response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _cancel.Token))
				{
					_uploadProgress = 1f;
					int status = (int)response.StatusCode;
					_responseHeaders["STATUS"] = "HTTP/" + response.Version + " " + status + " " + response.ReasonPhrase;
					foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers)
					{
						_responseHeaders[header.Key] = string.Join(", ", header.Value);
					}
					foreach (KeyValuePair<string, IEnumerable<string>> header in response.Content.Headers)
					{
						_responseHeaders[header.Key] = string.Join(", ", header.Value);
					}
					Interlocked.Exchange(ref _contentLength, response.Content.Headers.ContentLength ?? -1);

					MemoryStream body = new MemoryStream();
					using (Stream stream = await response.Content.ReadAsStreamAsync(_cancel.Token))
					{
						byte[] buffer = new byte[16384];
						int read;
						while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, _cancel.Token)) > 0)
						{
							body.Write(buffer, 0, read);
							_bytesDownloaded += read;
						}
					}
					_bytes = body.ToArray();
					if (status >= 400)
					{
						_error = status + " " + response.ReasonPhrase;
					}
				}
			}
			catch (Exception e)
			{
				_error = e is OperationCanceledException ? "Aborted" : e.Message;
			}
			finally
			{
				_isDone = true;
			}
		}
	}
}
