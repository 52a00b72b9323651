/*
 * Creates requests of any HttpRequest subtype, wires them to the HttpClient, HttpErrorHandler and
 * NetworkManager given to SetupRequestManager, and tracks them in a pending list until
 * DestroyRequest removes them. SetupRequestManager must run first, or created requests lack a
 * client and error handler and an error is logged. ClearAllPendingRequests aborts requests still
 * Pending, logs the others as never destroyed, and empties the list.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;

namespace Drasario.Network
{
  public class HttpRequestManager
  {
    private List<HttpRequest> _pendingRequests = new List<HttpRequest>();
    private HttpClient _httpClient;
    private NetworkManager _networkManager;
    private HttpErrorHandler _httpErrorHandler;

    public HttpClient HttpClient
    {
      get { return _httpClient; }
      set { _httpClient = value; }
    }

    public HttpErrorHandler HttpErrorHandler
    {
      get { return _httpErrorHandler; }
      set { _httpErrorHandler = value; }
    }

    public NetworkManager NetworkManager
    {
      get { return _networkManager; }
      set { _networkManager = value; }
    }

    public virtual void OnDestroy()
    {
      Logger.Log(GetType().Name, "HttpRequest Manager is destroyed.");
    }

    public virtual void SetupRequestManager(NetworkManager networkManager, HttpClient httpClient, HttpErrorHandler httpErrorHandler)
    {
      NetworkManager = networkManager;
      HttpClient = httpClient;
      HttpErrorHandler = httpErrorHandler;
    }

    public virtual T CreateRequest<T>(TimeSpan? delay = default(TimeSpan?)) where T : HttpRequest, new()
    {
      T request = new T();

      if (HttpClient != null)
      {
        request.HttpClient = HttpClient;
      }
      else
      {
        Logger.LogError(GetType().Name, "HttpClient is null. Did you forget to call SetupRequestManager.");
      }

      if (HttpErrorHandler != null)
      {
        request.HttpErrorHandler = HttpErrorHandler;
      }
      else
      {
        Logger.LogError(GetType().Name, "HttpErrorHandler is null. Did you forget to call SetupRequestManager.");
      }

      // Copied even when null, and no log entry is written.
      request.NetworkManager = NetworkManager;
      // UTC now plus the delay: a 5-second delay gives now + 5 s, and no delay gives now.
      request.LaunchDate = DateTime.UtcNow + (delay ?? TimeSpan.Zero);

      // Every created request enters the pending list, whatever state it later reaches.
      _pendingRequests.Add(request);

      return request;
    }

    public virtual void DestroyRequest(HttpRequest request)
    {
      // Removes the first matching entry; a request not in the list is only logged.
      if(_pendingRequests.Contains(request))
      {
        _pendingRequests.Remove(request);
      }
      else
      {
        Logger.LogError(GetType().Name, "Cannot destroy a request which is not in pending list.");
      }
    }

    public virtual void ClearAllPendingRequests()
    {
      foreach (HttpRequest request in _pendingRequests)
      {
        if (request.State == HttpRequestState.Pending)
        {
          // The listener is detached before aborting, so the aborted request no longer reports to
          // it.
          request.ClearListener();
          request.Abort();
        }
        else
        {
          Logger.LogError(GetType().Name, "A request has not been destroyed after receiving response.");
        }
      }

      _pendingRequests.Clear();
    }
  }
}
