// The network part as the game runs it (N1-N4): a NetworkManager in the scene sends requests made by
// HttpRequestManager to the server, frames are stepped until they end, the multipart replies are parsed
// and errors are named from the error table (data/network-errors.csv, a TextAsset in the game).
//   example network <server-url | --serve PORT> [player] [laps] [file-to-upload]
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using Drasario.Network;
using UnityEngine;

namespace Drasario.Example
{
	// The game's requests are its own types; this one sends what it is given.
	public class DemoRequest : HttpRequest
	{
		public void Send(string url)
		{
			Url = url;
			Perform();
		}

		public override void OnComplete(HttpRequestState state, bool endRequest = true)
		{
			HandleError();
			base.OnComplete(state, endRequest);
		}
	}

	public class DemoListener : IHttpRequestListener, IHttpRequestErrorHandler
	{
		public HttpRequest Paused;

		public void OnHttpComplete(HttpRequest request)
		{
			Console.WriteLine("\n" + request.Name + ": " + request.State + ", status " + request.Response.ErrorCode +
				(request.Response.IsFailed() ? " (" + request.Response.ErrorMessage + ")" : "") +
				", " + request.BytesUploaded + " bytes up (" + request.BytesOutSaved + " saved by gzip), " +
				request.BytesDownloaded + " bytes down (" + request.BytesInSaved + " saved by gzip)");
			if (request.Response.IsFailed())
			{
				return;
			}
			byte[] body = request.Response._UncompressedContent ?? request.Response.HttpBody;
			foreach (HttpPart part in new HttpMultipartParser(body).HttpParts)
			{
				if (part.IsFile)
				{
					string content = part.FileContent == null ? "" : Encoding.UTF8.GetString(part.FileContent);
					Console.WriteLine("  file " + part.Filename + " version " + part.Fileversion + ", uid " + part.FileUniqueID +
						", category " + part.FileCategoryID + ", " + (part.FileContent == null ? 0 : part.FileContent.Length) + " bytes: " +
						(content.Length > 60 ? content.Substring(0, 60) + "..." : content));
				}
				else
				{
					Console.WriteLine("  field " + part.Field.Key + " = " + part.Field.Value);
				}
			}
		}

		public void OnHttpUploadProgress(HttpRequest request, float progress) { }
		public void OnHttpDownloadProgress(HttpRequest request, float progress) { }
		public bool HasHttpError(HttpRequest request) { return request.Response.IsFailed(); }

		// A failed request pauses the client; the host then gives up on it, as a game would after telling the player.
		public bool PauseEngineOnError(HttpRequest request) { return true; }
		public bool TerminateOnError(HttpRequest request) { return false; }
		public void OnRequestError(HttpRequest request) { Paused = request; }
	}

	public static class NetworkDemo
	{
		public static int Run(string[] args)
		{
			if (args.Length < 1)
			{
				Console.WriteLine("usage: example network <server-url | --serve PORT> [player] [laps] [file-to-upload]");
				return 1;
			}
			GameServer.StandInServer server = null;
			string url = args[0];
			int next = 1;
			if (url == "--serve")
			{
				server = new GameServer.StandInServer(int.Parse(args[1]));
				url = server.Url;
				next = 2;
			}
			string player = args.Length > next ? args[next] : "player";
			int laps = args.Length > next + 1 ? int.Parse(args[next + 1]) : 12;
			byte[] upload = args.Length > next + 2 ? File.ReadAllBytes(args[next + 2]) : Encoding.UTF8.GetBytes("replay of " + player + ", " + laps + " laps");
			string uploadName = args.Length > next + 2 ? Path.GetFileName(args[next + 2]) : "replay.bin";

			try
			{
				// The scene: the client, as a game object; the error table and the request factory, as the game sets them up.
				NetworkManager client = new GameObject("Network").AddComponent<NetworkManager>();
				client.GzipCompress = true;
				client.RequestRetryCount = 1;
				HttpErrorHandler errors = new HttpErrorHandler();
				errors.LoadErrors(new TextAsset(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "network-errors.csv"))));
				errors.OnErrorMessageRaised += (code, message) => Console.WriteLine("  error table: " + code + " = " + message);
				DemoListener listener = new DemoListener();
				client.ConnectErrorHandler(listener);
				HttpRequestManager requests = new HttpRequestManager();
				requests.SetupRequestManager(client, client, errors);

				// 1: the lap list as the parameter field, gzipped into a binary when that is smaller
				DemoRequest results = requests.CreateRequest<DemoRequest>();
				JSON.JSONArray lapList = new JSON.JSONArray();
				for (int i = 1; i <= laps; i++)
				{
					lapList.Add("lap " + i);
				}
				results.SetParameters(new Hashtable { { "player", player }, { "laps", lapList } });
				results.Name = "results";
				// 2: a file, gzipped on the way out and on the way back
				DemoRequest replay = requests.CreateRequest<DemoRequest>();
				replay.SetParameter("player", player);
				replay.AddBinaryData("replay", upload, uploadName);
				replay.Name = "replay";
				// 3: a page the server does not have
				DemoRequest missing = requests.CreateRequest<DemoRequest>();
				missing.Name = "missing";

				foreach (DemoRequest request in new[] { results, replay, missing })
				{
					request.RequestListener = listener;
					request.Send(request == missing ? url + "?status=404" : url);
				}
				Console.WriteLine("3 requests queued for " + url);

				int frames = 0;
				while (client.HasRequestsRunning() && frames < 60 * 60)
				{
					EngineLoop.Step();
					Thread.Sleep((int)(EngineLoop.FrameDeltaTime * 1000));
					frames++;
					if (listener.Paused != null)
					{
						Console.WriteLine("  client paused on " + listener.Paused.Name + ", the host ends the request");
						listener.Paused = null;
						client.TerminatePendingRequest();
					}
				}
				// one more frame, as the engine goes on: the client's progress reads 1 again
				EngineLoop.Step();
				foreach (DemoRequest request in new[] { results, replay, missing })
				{
					requests.DestroyRequest(request);
				}
				Console.WriteLine("\n" + frames + " frames, " + Time.time.ToString("0.00") + " s\n" + client.GetStatsAsString());
				return client.HasRequestsRunning() ? 1 : 0;
			}
			finally
			{
				if (server != null)
				{
					server.Dispose();
				}
			}
		}
	}
}
