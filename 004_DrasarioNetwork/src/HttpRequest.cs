/*
 * Describes one HTTP call sent through Unity's WWWForm: it collects form fields, binary
 * attachments, headers and cookies, and Perform turns them into a form queued on the HttpClient.
 * Perform runs the PreBuildRequest hook, snapshots the fields for debug output, lets
 * HttpRequestCompressor rewrite the payload, builds the form, merges its headers and marks the
 * request Pending before queuing it. When the client finishes, OnComplete stores the final state,
 * notifies the listener and hands the request back through _EndRequest. Restart and Reset clear
 * the per-send state so a request object can be reused.
 */
using Drasario.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Network
{
  public class HttpRequest : HttpMessage
  {
    private NetworkManager _networkManager;
    private HttpClient _httpClient;
    private HttpErrorHandler _httpErrorHandler;
    private HttpRequestState _state;
    private IHttpRequestListener _requestListener;
    /// <summary>
    /// Created with the request and kept for its lifetime; Restart and Reset clear it in place
    /// rather than replacing it.
    /// </summary>
    private HttpResponse _response = new HttpResponse();

    // Data fields
    private string _url = "";
    /// <summary>
    /// Keys stay unique as long as fields are added through AddField, which keeps the first value
    /// given for a key.
    /// </summary>
    private List<HttpStringData> _fields = new List<HttpStringData>();
    private List<HttpBinaryData> _binaryData = new List<HttpBinaryData>();
    /// <summary>
    /// Set only by Perform, and it stays null when there were no fields and no binary data to send.
    /// </summary>
    private WWWForm _requestForm;

    // Debug properties
    private DateTime _launchDate = default(DateTime);
    private HttpTimeOut _httpTimeOut;
    private float _timeStart;
    private float _timeEnd;
    private TimeSpan _duration = default(TimeSpan);
    private string _name = "";
    private float _bytesDownloaded;
    private float _bytesUploaded;
    private float _BytesInSaved;
    private float _BytesOutSaved;

    private int _requestRetryCount;
    private float _uploadProgress;
    private float _downloadProgress;
    private bool _ignoreStats;
    /// <summary>
    /// Filled only in network debug mode, after the request is queued, and shown under CALLER in
    /// the request dump.
    /// </summary>
    private string _callerStackTrace = "";
    /// <summary>
    /// Snapshot taken before compression, so the dump still lists the parameter field after
    /// HttpRequestCompressor has moved it into binary data.
    /// </summary>
    private string _fieldsRequestDebugTrace = "";
    private bool _isPooled;
    private bool _isGZipCompressed;

    public NetworkManager NetworkManager
    {
      get { return _networkManager; }
      set { _networkManager = value; }
    }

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

    public HttpRequestState State
    {
      get { return _state; }
      set { _state = value; }
    }

    public IHttpRequestListener RequestListener
    {
      get { return _requestListener; }
      set { _requestListener = value; }
    }

    public HttpResponse Response
    {
      get { return _response; }
      set { _response = value; }
    }

    public HttpTimeOut TimeOut
    {
      get { return _httpTimeOut; }
      set { _httpTimeOut = value;}
    }

    public string Url
    {
      get { return _url; }
      set { _url = value; }
    }

    public float BytesDownloaded
    {
      get { return _bytesDownloaded; }
      set { _bytesDownloaded = value; }
    }

    public float BytesUploaded
    {
      get { return _bytesUploaded; }
      set { _bytesUploaded = value; }
    }

    public List<HttpStringData> Fields
    {
      get { return _fields; }
    }

    public List<HttpBinaryData> BinaryData
    {
      get { return _binaryData; }
    }

    public WWWForm RequestForm
    {
      get { return _requestForm; }
    }

    public DateTime LaunchDate
    {
      get { return _launchDate; }
      set { _launchDate = value; }
    }

    public float TimeStart
    {
      get { return _timeStart; }
      set { _timeStart = value; }
    }

    public float TimeEnd
    {
      get { return _timeEnd; }
      set { _timeEnd = value; }
    }

    public TimeSpan Duration
    {
      get { return _duration; }
      set { _duration = value; }
    }

    public int RequestRetryCount
    {
      get { return _requestRetryCount; }
      set { _requestRetryCount = value; }
    }

    public String Name
    {
      get { return _name; }
      set { _name = value; }
    }

    public float UploadProgress
    {
      get { return _uploadProgress; }
      set { _uploadProgress = value; }
    }

    public float DownloadProgress
    {
      get { return _downloadProgress; }
      set { _downloadProgress = value; }
    }

    /// <summary>
    /// Both halves weigh equally: an upload of 1.0 and a download of 0.4 give 0.5 + 0.2 = 0.7.
    /// </summary>
    public float GlobalProgress
    {
      get { return (UploadProgress * 0.5f) + (_downloadProgress * 0.5f); }
    }

    public bool IsPooled
    {
      get { return _isPooled; }
      set { _isPooled = value; }
    }

    public float BytesInSaved
    {
      get { return _BytesInSaved; }
      set { _BytesInSaved = value; }
    }

    public float BytesOutSaved
    {
      get { return _BytesOutSaved; }
      set { _BytesOutSaved = value; }
    }

    public bool IsGZipCompressed
    {
      get { return _isGZipCompressed; }
      set { _isGZipCompressed = value; }
    }

    public bool IgnoreStats
    {
      get { return _ignoreStats; }
      set { _ignoreStats = value; }
    }


    public HttpRequest(HttpTimeOut httpTimeOut = HttpTimeOut.Short)
    {
      _httpTimeOut = httpTimeOut;
    }

    // Restart the connection object with the same URL and the same parameters
    public override void Restart()
    {
      Restart(HttpRequestState.None);
    }

    /// <summary>
    /// Keeps the URL, fields, binary data, listener and timeout so the same request can be sent
    /// again; only the response, state, timing, progress and pooled flag return to their starting
    /// values.
    /// </summary>
    public virtual void Restart(HttpRequestState state)
    {
      base.Restart();
      Response.Restart();
      State = state;
      TimeStart = 0;
      TimeEnd = 0;
      Duration = default(TimeSpan);
      UploadProgress = 0;
      DownloadProgress = 0;
      IsPooled = false;
    }

    /// <summary>
    /// Unlike Restart, this also drops the URL, fields, binary data and listener.
    /// </summary>
    public override void Reset()
    {
      // Name, TimeOut, LaunchDate, retry count, byte counters, IgnoreStats and the compression
      // flag are left untouched here.
      base.Reset();
      Url = "";
      _fields.Clear();
      _binaryData.Clear();
      Response.Reset();
      RequestListener = null;
      State = HttpRequestState.None;
      TimeStart = 0;
      TimeEnd = 0;
      Duration = default(TimeSpan);
      UploadProgress = 0;
      DownloadProgress = 0;
      IsPooled = false;
    }

    public virtual void ClearListener()
    {
      RequestListener = null;
    }

    /// <summary>
    /// The listener hears of completion before the request is handed to HttpClient._EndRequest;
    /// with endRequest false it is only notified, and no response dump is printed.
    /// </summary>
    public virtual void OnComplete(HttpRequestState state, bool endRequest = true)
    {
      SetState(state);

      if(endRequest && HttpClient.NetworkDebugMode)
      {
        _PrintResponse();
      }

      if (RequestListener != null)
      {
        RequestListener.OnHttpComplete(this);
      }

      if(endRequest)
      {
        HttpClient._EndRequest(this);
      }
    }

    protected virtual bool Perform()
    {
      // A request that has left the None state or already holds a Unity request is only logged
      // here, and the build and queue steps below still run.
      if (State != HttpRequestState.None || UnityHttpRequest != null)
      {
        Logger.LogError(GetType().Name, "Cannot perform a request which is not in the initial state. Try calling Reset().");
      }

      PreBuildRequest();
      _fieldsRequestDebugTrace = _PreBuildPrintRequest();
      // Must run before BuildRequestForm, because it can move the parameter field into binary data
      // and add the Compressed cookie to Headers.
      HttpRequestCompressor.CompressRequest(this);
      _requestForm = BuildRequestForm();
      // Merges the form's own headers into Headers; with a null form nothing is added.
      BuildHeaders(_requestForm);
      SetState(HttpRequestState.Pending);
      // The state is Pending before queuing, and that is the state
      // HttpRequestManager.ClearAllPendingRequests looks for when aborting.
      HttpClient._AddToRequestQueue(this, Url, RequestForm, Headers);

      if (_networkManager.NetworkDebugMode)
      {
        _callerStackTrace = StackTraceUtility.ExtractStackTrace();
      }

      return true;
    }

    public virtual void Abort()
    {
      // The state becomes Aborted before the client drops the request.
      SetState(HttpRequestState.Aborted);
      HttpClient._AbortRequest(this);
    }

    /// <summary>
    /// Always succeeds here, and every caller in this class ignores the result.
    /// </summary>
    public virtual bool SetState(HttpRequestState newState)
    {
      State = newState;
      return true;
    }

    protected string _PreBuildPrintRequest()
    {
      string requestDebug = "";

      foreach(HttpStringData f in Fields)
      {
        requestDebug += "" + f.Key + " : " + f.Value + "\n";
      }

      return requestDebug;
    }

    /// <summary>
    /// Sections with nothing to show are left out, and binary entries lacking a key or contents are
    /// skipped, the same filter BuildRequestForm applies.
    /// </summary>
    protected string _PostBuildPrintRequest()
    {
      string headerString = "";
      foreach(KeyValuePair<string, string> h in Headers)
      {
        headerString += "" + h.Key + " : " + h.Value + "\n";
      }

      string binaryString = "";
      foreach(HttpBinaryData b in BinaryData)
      {
        if(b.Key != null && b.Contents != null)
        {
          binaryString += "" + b.Key + " : " + b.FileName + " : " + b.MimeType + "\n";
        }
      }

      string msg = GetType().ToString() + "\n";
      msg += "\nURL\n" + Url + "\n";
      if(!string.IsNullOrEmpty(headerString))
      {
        msg += "\nHEADERS\n" + headerString;
      }
      if(!string.IsNullOrEmpty(_fieldsRequestDebugTrace))
      {
        msg += "\nFIELDS\n" + _fieldsRequestDebugTrace;
      }
      if (!string.IsNullOrEmpty(binaryString))
      {
        msg += "\nBINARIES\n" + binaryString;
      }
      if (!string.IsNullOrEmpty(_callerStackTrace))
      {
        msg += "\nCALLER\n" + _callerStackTrace;
      }

      return Server.Parameter.MakeReadable(msg);
    }

    public virtual void _PrintRequest()
    {
      Logger.Log(GetType().Name, _PostBuildPrintRequest());
    }

    public virtual void _PrintResponse()
    {
      Logger.Log(GetType().Name, Server.Parameter.MakeReadable(_BuildPrintResponse()));
    }

    protected string _BuildPrintResponse()
    {
      string headerString = "";
      // Headers are read only while the response is not disposed; a disposed response prints
      // without a HEADERS section.
      if(!Response.IsDisposed())
      {
        foreach(KeyValuePair<string, string> h in Response.Headers)
        {
          headerString += "" + h.Key + " : " + h.Value + "\n";
        }
      }

      string msg = GetType().ToString() + " RESPONSE \n";
      msg += "Start at " + _timeStart + " - End at " + _timeEnd + " - Duration : " +
        _duration +" / " + NetworkSingleton<NetworkManager>.Instance.GetRequestTimeOut(this) +"sec \n";

      // A failed response shows its error code, message and headers but never its content; a
      // successful one shows headers and content.
      if (Response.IsFailed())
      {
        msg += "Error : " + Response.ErrorCode + " : " +
          Response.ErrorMessage + "\n";

        if (!string.IsNullOrEmpty(headerString))
        {
          msg += "\nHEADERS\n" + headerString + "\n";
        }
      }
      else
      {
        if (!string.IsNullOrEmpty(headerString))
        {
          msg += "\nHEADERS\n" + headerString + "\n";
        }

        if (!string.IsNullOrEmpty(Response.Content))
        {
          msg += "\nFIELDS\n" + Response.Content + "\n";
        }
      }

      return msg;
    }

    public virtual void OnHttpUploadProgress(float progress)
    {
      // Values outside (0, 1] are dropped, so a report of 0 neither resets the stored progress nor
      // reaches the listener.
      if(progress > 0 && progress <=1)
      {
        UploadProgress = progress;

        if (RequestListener != null)
        {
          RequestListener.OnHttpUploadProgress(this, UploadProgress);
        }
      }
    }

    public virtual void OnHttpDownloadProgress(float progress)
    {
      if (progress > 0 && progress <= 1)
      {
        DownloadProgress = progress;

        if (RequestListener != null)
        {
          RequestListener.OnHttpDownloadProgress(this, DownloadProgress);
        }
      }
    }

    // Method called before constructing WWW object, allows overriding to stuff some base
    // data in fields, headers, etc
    public virtual void PreBuildRequest()
    {
      // Only used for inheriting classes
    }

    // Simple version of the request body builder which only uses the current parameters
    public virtual WWWForm BuildRequestForm()
    {
      // Returns null when there is nothing to send, and Perform passes that null on to
      // BuildHeaders and the client queue.
      if(Fields.Count > 0 || BinaryData.Count > 0)
      {
        WWWForm requestForm = new WWWForm();
        foreach (HttpStringData pair in Fields)
        {
          requestForm.AddField(pair.Key, pair.Value);
        }

        foreach(HttpBinaryData binary in BinaryData)
        {
          // Entries without a key or contents are left out of the form but stay in BinaryData.
          if(binary.Key != null && binary.Contents != null)
          {
            requestForm.AddBinaryData(binary.Key, binary.Contents, binary.FileName, binary.MimeType);
          }
        }

        return requestForm;
      }
      else
      {
        return null;
      }
    }

    public virtual Dictionary<string, string> BuildHeaders(WWWForm requestForm)
    {
      // If form is not null, save contents on current headers
      if(requestForm != null)
      {
        // WWWForm reports its own headers, such as its Content-Type, and they are added to this
        // request's Headers.
        foreach(KeyValuePair<string, string> pair in requestForm.headers)
        {
          Headers.Add(pair.Key, pair.Value);
        }
      }

      return Headers;
    }

    public void SetHeader(string key, string value)
    {
      // Overwrites any existing value for the key instead of adding a second one.
      Headers[key] = value;
    }

    public bool ContainsCookie(string key)
    {
      // True when the key text occurs anywhere in the Cookie header; without that header it is
      // false.
      if (Headers.ContainsKey("Cookie"))
      {
        return Headers["Cookie"].Contains(key);
      }

      return false;
    }

    public void SetCookie(string key, string value)
    {
      // Each pair is stored as key=value; with a trailing semicolon, so the header reads like
      // a=1;b=2;.
      string keyValuePair = key + "=" + value + ";";

      if(Headers.ContainsKey("Cookie"))
      {
        // The leading semicolon lets a key at the very start match, while a longer key such as xa=
        // does not match a=.
        if((";" + Headers["Cookie"]).Contains(";" + key + "="))
        {
          // For a=1;b=2; and SetCookie(b, 3), the split gives a=1, b=2 and an empty last piece; b
          // is rewritten and empty pieces are dropped, giving a=1;b=3;.
          string[] cookies = Headers["Cookie"].Split(';');
          string updatedCookie = "";
          for (int i = 0; i < cookies.Length; i++)
          {
            // Every pair with that key is replaced.
            if (cookies[i].StartsWith(key + "="))
            {
              cookies[i] = key + "=" + value;
            }

            if(cookies[i].Length > 0)
            {
              updatedCookie += cookies[i]+";";
            }
          }

          Headers["Cookie"] = updatedCookie;
        }
        else
        {
          Headers["Cookie"] = Headers["Cookie"] + keyValuePair;
        }
      }
      else
      {
        Headers["Cookie"] = keyValuePair;
      }
    }

    public void SetParameter(JSON.JSONNode value)
    {
      // AddField ignores a key that is already present, so only the first SetParameter or
      // SetParameters call takes effect until that field is removed.
      AddField(Server.Parameters.Parameter.Value, value.ToString());
    }

    public void SetParameter(string key, JSON.JSONNode value)
    {
      // Wraps the single value as an object {key: value}, the same shape SetParameters sends.
      JSON.JSONClass hashtable = new JSON.JSONClass();
      hashtable[key] = value;
      AddField(Server.Parameters.Parameter.Value, hashtable);
    }

    public void SetParameters(Hashtable parameters)
    {
      JSON.JSONClass hashtableParams = new JSON.JSONClass();

      foreach (DictionaryEntry pair in parameters)
      {
        // JSON nodes keep their structure; any other value is stored as its ToString text.
        if(pair.Value is JSON.JSONNode)
        {
          hashtableParams[pair.Key.ToString()] = pair.Value as JSON.JSONNode;
        }
        else
        {
          hashtableParams[pair.Key.ToString()] = pair.Value.ToString();
        }
      }

      AddField(Server.Parameters.Parameter.Value, hashtableParams);
    }

    public void RemoveField(String key)
    {
      Fields.RemoveAll(element => element.Key == key);
    }

    public bool ContainsField(String key)
    {
      return Fields.Exists(element => element.Key == key);
    }

    public void AddField(string key, string value)
    {
      // A duplicate key is silently ignored; to replace a value, call RemoveField first.
      if(!ContainsField(key))
      {
        Fields.Add(new HttpStringData(key, value));
      }
    }

    public void AddField(string key, JSON.JSONClass value)
    {
      AddField(key, value.ToString());
    }

    public void AddField(string key, JSON.JSONArray value)
    {
      AddField(key, value.ToString());
    }

    public void AddBinaryData(string key, byte[] contents, string fileName = null, string mimeType = null)
    {
      // There is no key check, so several entries can share a key and all of them are sent.
      BinaryData.Add(new HttpBinaryData(key, contents, fileName, mimeType));
    }

    public bool HasBinaryData()
    {
      return BinaryData.Count > 0;
    }

    public virtual bool HasHttpError()
    {
      // A listener, when set, decides what counts as an error; otherwise the response's own failed
      // state is used.
      if (RequestListener != null)
      {
        return RequestListener.HasHttpError(this);
      }
      else
      {
        return Response.IsFailed();
      }
    }

    protected void RegisterError(HttpStatus error)
    {
      // Only the first error is recorded: nothing changes once the response is failed or already
      // holds this code, and the message is looked up from the code by the error handler.
      if(!Response.IsFailed() && Response.ErrorCode != (uint)error)
      {
        Response.ErrorCode = (uint)error;
        Response.ErrorMessage = HttpErrorHandler.GetErrorMessageFromCode(Response.ErrorCode);
      }
    }
    
    protected void HandleError()
    {
      // Only failed responses reach the error handler, with the code and message already stored on
      // the response.
      if (Response.IsFailed())
      {
        HttpErrorHandler.HandleError(this, Response.ErrorCode, Response.ErrorMessage);    
      }
    }
  }
}
