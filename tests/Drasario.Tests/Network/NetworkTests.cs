/*
 * Drives the HTTP client against a local server: each request is made by the request manager,
 * given the shared listener, filled and sent at the server's URL, and then the engine loop is
 * stepped until the network manager has nothing running. The constructor builds a fresh engine
 * loop, network manager, error table and wiring for each test, and Dispose disposes the server.
 * The asserts expect the server to echo posted fields and files back as a multipart body, and to
 * take its status and delay from the query.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Drasario.Network;
using GameServer;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.Network
{
	public class NetworkTests : IDisposable
	{
		/// <summary>
		/// Send stores the URL first and then calls Perform.
		/// </summary>
		class Request : HttpRequest
		{
			public void Send(string url) { Url = url; Perform(); }
		}

		/// <summary>
		/// Counts completions and errors. Reporting a failed response as an error, with pausing on
		/// and terminating off, makes the client hold an errored request as Pending until
		/// TerminatePendingRequest, as N4 checks.
		/// </summary>
		class Listener : IHttpRequestListener, IHttpRequestErrorHandler
		{
			public int Completed, Errors;
			public void OnHttpComplete(HttpRequest request) { Completed++; }
			public void OnHttpUploadProgress(HttpRequest request, float progress) { }
			public void OnHttpDownloadProgress(HttpRequest request, float progress) { }
			public bool HasHttpError(HttpRequest request) { return request.Response.IsFailed(); }
			public bool PauseEngineOnError(HttpRequest request) { return true; }
			public bool TerminateOnError(HttpRequest request) { return false; }
			public void OnRequestError(HttpRequest request) { Errors++; }
		}

		readonly StandInServer _server = new StandInServer(0);
		readonly Listener _listener = new Listener();
		readonly HttpErrorHandler _errors = new HttpErrorHandler();
		readonly HttpRequestManager _requests = new HttpRequestManager();
		readonly NetworkManager _client;

		public NetworkTests()
		{
			EngineLoop.Reset();
			_client = new GameObject("Network").AddComponent<NetworkManager>();
			// A header row, a comment row and three codes. The second 408 row adds no entry
			// (ErrorSet.Count is 2 in N4), and 408 keeps its first message, Too slow.
			_errors.LoadErrors(new TextAsset("code;message\n# comment\n404;No such page\n408;Too slow\n408;Again too slow"));
			_requests.SetupRequestManager(_client, _client, _errors);
		}

		public void Dispose() { _server.Dispose(); }

		/// <summary>
		/// The fill callback runs before Send, because N2 finds fields, parameters and cookies
		/// already turned into the outgoing body and headers right after Send.
		/// </summary>
		Request Send(string query, Action<Request> fill = null)
		{
			Request request = _requests.CreateRequest<Request>();
			request.RequestListener = _listener;
			if (fill != null) fill(request);
			request.Send(_server.Url + query);
			return request;
		}

		// Frames as the engine runs them, in real time.
		void RunUntil(Func<bool> done)
		{
			// At most 600 frames with a 16 ms sleep each, about ten seconds, so a condition that
			// never holds ends the loop and leaves the asserts to fail instead of hanging.
			for (int i = 0; i < 600 && !done(); i++)
			{
				EngineLoop.Step();
				Thread.Sleep(16);
			}
		}

		static HttpPart[] Parts(HttpResponse response)
		{
			// A compressed reply is parsed from its decompressed content; otherwise the raw body
			// is used.
			return new HttpMultipartParser(response._UncompressedContent ?? response.HttpBody).HttpParts.ToArray();
		}

		// N1
		[Fact]
		public void RequestsAreQueuedSentAndAnswered()
		{
			// The parser gives field names back lowercased, so Lap is asserted as lap.
			Request first = Send("", r => r.AddField("Lap", "3"));
			Request second = Send("?track=oval");
			RunUntil(() => !_client.HasRequestsRunning());

			Assert.Equal((2, HttpRequestState.Done, HttpRequestState.Done), (_listener.Completed, first.State, second.State));
			Assert.Equal(("lap", "3"), (Parts(first.Response).Single().Field.Key, Parts(first.Response).Single().Field.Value));
			Assert.Equal("oval", Parts(second.Response).Single().Field.Value);
			Assert.Equal(2, _client.GetIndividualStats().Count);
		}

		// N2: the parameter field goes out gzipped and the reply comes back gzipped; a file goes both ways gzipped.
		[Fact]
		public void CompressedRequestsAndReplies()
		{
			_client.GzipCompress = true;
			// 400 characters, so the parameter is compressed, unlike the one-character lap in
			// SmallParameterStaysAField.
			string laps = new string('7', 400);
			Request fields = Send("", r => r.SetParameter("laps", laps));
			Request file = Send("", r => r.AddBinaryData("ghost", Encoding.UTF8.GetBytes("ghost data"), "g.bin"));
			// This is checked before any frame: the parameter has already left Fields for
			// BinaryData, and the Cookie header names what was compressed.
			Assert.Equal(("compressed=Fields;", 0, 1), (fields.Headers["Cookie"], fields.Fields.Count, fields.BinaryData.Count));
			Assert.Equal("compressed=Binaries;", file.Headers["Cookie"]);
			RunUntil(() => !_client.HasRequestsRunning());

			Assert.True(fields.Response.HasCookie("compressed") && fields.BytesInSaved > 0);
			Assert.Equal("{\"laps\":\"" + laps + "\"}", Parts(fields.Response).Single().Field.Value);
			HttpPart part = Parts(file.Response).Single();
			Assert.Equal(("g.bin", "ghost data"), (part.Filename, Encoding.UTF8.GetString(part.FileContent)));
		}

		[Fact]
		public void SmallParameterStaysAField()
		{
			_client.GzipCompress = true;
			// Setting session twice keeps one entry with the last value, sess stays separate, and
			// each cookie ends with a semicolon. No compressed cookie appears, because the small
			// parameter stays a field.
			Request request = Send("", r => { r.SetCookie("session", "old"); r.SetCookie("session", "new"); r.SetCookie("sess", "1"); r.SetParameter("lap", "3"); });
			Assert.Equal(("parameters", 0, "session=new;sess=1;"), (request.Fields.Single().Key, request.BinaryData.Count, request.Headers["Cookie"]));
		}

		// N3
		[Fact]
		public void MultipartReplyIsParsed()
		{
			byte[] gz = Drasario.Zlib.GZipStream.CompressBuffer(Encoding.UTF8.GetBytes("ghost"));
			byte[] body = Encoding.UTF8.GetBytes("--b\r\nContent-Disposition: form-data; name=\"Lap\"\r\n\r\n3\r\n--b\r\nContent-Disposition: form-data; name=\"g\"; " +
				"filename=\"g.bin\"; version=\"2\"; uid=\"7\"; category=\"ghosts\"; compressed=\"Binaries\"\r\nContent-Type: application/octet-stream\r\n")
				.Concat(gz).Concat(Encoding.UTF8.GetBytes("--b--\r\n")).ToArray();
			HttpPart[] parts = new HttpMultipartParser(body).HttpParts.ToArray();

			Assert.Equal(2, parts.Length);
			Assert.Equal(("lap", "3", false), (parts[0].Field.Key, parts[0].Field.Value, parts[0].IsFile));
			Assert.Equal(("g.bin", "2", "7", "ghosts", "ghost"), (parts[1].Filename, parts[1].Fileversion, parts[1].FileUniqueID, parts[1].FileCategoryID, Encoding.UTF8.GetString(parts[1].FileContent)));
			Assert.Empty(new HttpMultipartParser(Encoding.UTF8.GetBytes("no parts")).HttpParts);
		}

		// N4: an error status is named from the table; the error handler pauses the client until the host ends the request.
		[Fact]
		public void ErrorsAreNamedAndPauseTheClient()
		{
			_client.ConnectErrorHandler(_listener);
			Request missing = Send("?status=404");
			RunUntil(() => _listener.Errors > 0);
			// The request is paused, not ended: it is still Pending, still counted as running, and
			// not yet reported complete.
			Assert.Equal((HttpRequestState.Pending, true, 0), (missing.State, _client.HasRequestsRunning(), _listener.Completed));
			_client.TerminatePendingRequest();

			Assert.Equal((HttpRequestState.Error, 404u, "No such page", 1), (missing.State, missing.Response.ErrorCode, missing.Response.ErrorMessage, _listener.Completed));
			Assert.Equal(2, _errors.ErrorSet.Count);
			Assert.Equal("Unknown Error", _errors.GetErrorMessageFromCode(7));
			// The asserts expect 404 to leave no pending error, while 408 stays pending with its
			// code.
			_errors.HandleError(this, 404u);
			Assert.False(_errors.HasPendingError);
			_errors.HandleError(this, 408u);
			Assert.Equal((true, 408u), (_errors.HasPendingError, _errors.PendingErrorCode));
		}

		[Fact]
		public void TimedOutRequestIsRetriedThenFails()
		{
			// A 0.25 s timeout and one retry against a 3 s delay: both attempts time out, giving
			// two stats entries and error 408 with the table's first 408 message.
			_client.RequestTimeOutShort = 0.25f;
			_client.RequestRetryCount = 1;
			Request slow = Send("?delay=3000");
			RunUntil(() => !_client.HasRequestsRunning());

			Assert.Equal((HttpRequestState.Error, 408u, "Too slow"), (slow.State, slow.Response.ErrorCode, slow.Response.ErrorMessage));
			Assert.Equal(2, _client.GetIndividualStats().Count);
			Assert.All(_client.GetIndividualStats(), s => Assert.True(s.Duration.TotalSeconds > 0.1));
		}

		[Fact]
		public void ClearingAbortsQueuedRequests()
		{
			// Both requests are still queued because no frame has run. The callback counts error
			// logs only while ClearAllPendingRequests runs, and none are expected.
			Request a = Send(""), b = Send("");
			int logged = 0;
			Application.LogCallback count = (text, trace, type) => { if (type == LogType.Error) logged++; };
			Application.logMessageReceived += count;
			_requests.ClearAllPendingRequests();
			Application.logMessageReceived -= count;
			Assert.Equal((HttpRequestState.Aborted, HttpRequestState.Aborted, false, 0), (a.State, b.State, _client.HasRequestsRunning(), logged));
		}
	}
}
