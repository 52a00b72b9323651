/*
 * Runs HTTP requests one at a time for a scene singleton. Callers queue a request with
 * _AddToRequestQueue. Update takes the head of that FIFO once its LaunchDate has passed, provided
 * no request is in flight and the engine isn't paused. _PerformRequest then has the subclass start
 * the _SendHttpRequest coroutine, which issues a Unity WWW call, reports progress each frame,
 * retries time-outs after a delay, and hands the outcome to TerminateRequest. TerminateRequest
 * fires OnRequestComplete and consults the optional error handler, which may pause the engine. In
 * this class PendingRequest is the single in-flight slot, cleared only by _EndRequest,
 * _AbortRequest or RestartPendingRequest.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System;
using UnityEngine;
using System.Text;
using Drasario.Common;
using Drasario.Network;
using Logger = Drasario.Common.Logger;

namespace Drasario.Network
{
    [ExecuteInEditMode]
    public abstract class HttpClient : NetworkSingleton<HttpClient>
    {
        /// <summary>
        /// Accumulates timing and byte counts per request. _EndRequest feeds it, and so does every
        /// timed-out attempt that gets retried. UpdateProgress also mirrors Progress into it.
        /// </summary>
        [HideInInspector]
        [SerializeField]
        private HttpStats _httpStats = new HttpStats();
		/// <summary>
		/// FIFO of requests not yet started. Update only ever looks at the head, so a head whose
		/// LaunchDate is still in the future holds back every request behind it, even ones already
		/// due.
		/// </summary>
		private LinkedList<WaitingRequest> _waitingRequests = new LinkedList<WaitingRequest>();
        /// <summary>
        /// Time-outs in seconds, measured against Time.time. GetRequestTimeOut picks one of the
        /// three per request.
        /// </summary>
        private float _requestTimeOutShort = 2f;
        private float _requestTimeOutNormal = 10f;
        private float _requestTimeOutLong = 20f;
        /// <summary>
        /// Backing delegate for OnRequestComplete. It receives true when the finished request had
        /// no HTTP error.
        /// </summary>
        private Action<bool> _onRequestComplete;
        /// <summary>
        /// At most one handler, set through ConnectErrorHandler. When it is null, TerminateRequest
        /// completes every finished request directly.
        /// </summary>
        private IHttpRequestErrorHandler _requestErrorHandler;
        /// <summary>
        /// While this is true, Update starts nothing new. It is set when the error handler's
        /// PauseEngineOnError returns true, and cleared by RestartPendingRequest or
        /// TerminatePendingRequest.
        /// </summary>
        private bool _paused;
        /// <summary>
        /// The request in flight, or the one held while the engine is paused. Update may start the
        /// next waiting request only while this is null.
        /// </summary>
        private HttpRequest _pendingRequest;
        private float _progress;
        /// <summary>
        /// Copied into each request as it starts; the request then counts down its own copy on
        /// every time-out retry.
        /// </summary>
        private int _requestRetryCount;
        private float _timeBetweenRequestRetriesInSeconds;
		[HideInInspector]
        private SigninState _state;
        [HideInInspector]
		private string _authToken = "";
        [HideInInspector]
		private string _authSecret = "";
        [HideInInspector]
		private string _authLogin = "";
        [HideInInspector]
		private string _baseEndPoint = "";
        [HideInInspector]
		private string _notificationToken = "";
        [HideInInspector]
		private bool _allowOfflineMode;
        [HideInInspector]
		private bool _networkDebugMode;
        [HideInInspector]
		private bool _breakOnError;
		#region abstract
		/// <summary>
		/// The subclass must run the enumerator as a coroutine. The name passed in is the request's
		/// type name.
		/// </summary>
		protected abstract void StartRequestOperation(IEnumerator operation, string name);
		/// <summary>
		/// _SendHttpRequest yields this method's result for a retry, so the outer attempt resumes
		/// only after whatever this returns has finished.
		/// </summary>
		protected abstract IEnumerator ExecuteRequestOperation(IEnumerator request);
		#endregion
		#region getter/setter

        [HideInInspector]
        protected HttpStats HttpStats
        {
            get { return _httpStats; }
            set { _httpStats = value; }
        }

        [HideInInspector]
        protected HttpRequest PendingRequest
        {
            get { return _pendingRequest; }
            set { _pendingRequest = value; }
        }

        [HideInInspector]
		protected LinkedList<WaitingRequest> WaitingRequests
		{
			get { return _waitingRequests; }
			set { _waitingRequests = value;}
		}

        [HideInInspector]
        public float RequestTimeOutShort
		{
			get { return _requestTimeOutShort; }
			set { _requestTimeOutShort = value;}
		}

        [HideInInspector]
        public float RequestTimeOutNormal
		{
			get { return _requestTimeOutNormal; }
			set { _requestTimeOutNormal = value;}
		}

        [HideInInspector]
        public float RequestTimeOutLong
		{
			get { return _requestTimeOutLong; }
			set { _requestTimeOutLong = value;}
		}

        [HideInInspector]
        public int RequestRetryCount
        {
            get { return _requestRetryCount; }
            set { _requestRetryCount = value; }
        }

        [HideInInspector]
        public float TimeBetweenRequestRetriesInSeconds
        {
            get { return _timeBetweenRequestRetriesInSeconds; }
            set { _timeBetweenRequestRetriesInSeconds = value; }
        }

        [HideInInspector]
        public float Progress
        {
            get { return _progress; }
            set { _progress = value; }
        }

        [HideInInspector]
        public SigninState _State
        {
            get { return _state; }
            set { _state = value; }
        }

        [HideInInspector]
        public string AuthToken
        {
            get { return _authToken; }
            set { _authToken = value; }
        }

        [HideInInspector]
        public string AuthSecret
        {
            get { return _authSecret; }
            set { _authSecret = value; }
        }

        [HideInInspector]
        public string AuthLogin
        {
            get { return _authLogin; }
            set { _authLogin = value; }
        }

        [HideInInspector]
        public string BaseEndPoint
        {
            get { return _baseEndPoint; }
            set { _baseEndPoint = value; }
        }

        [HideInInspector]
        public string NotificationToken
        {
            get { return _notificationToken; }
            set { _notificationToken = value; }
        }

        [HideInInspector]
        public bool AllowOfflineMode
        {
            get { return _allowOfflineMode; }
            set { _allowOfflineMode = value; }
        }

        [HideInInspector]
        public bool NetworkDebugMode
        {
            get { return _networkDebugMode; }
            set { _networkDebugMode = value; }
        }

        [HideInInspector]
        public bool BreakOnError
        {
            get { return _breakOnError; }
            set { _breakOnError = value; }
        }
        #endregion
        #region events Add/Remove
        [HideInInspector]
        public event System.Action<bool> OnRequestComplete
        {
            // Removing before adding means a delegate subscribed twice is still called only once.
            add{ _onRequestComplete -= value; _onRequestComplete += value;}
            remove{ _onRequestComplete -= value;}
        }
        #endregion
        static HttpClient()
        {
        }

        /// <summary>
        /// Pumps the queue while the editor is not playing. It acts only when an instance is
        /// already registered, so it never triggers the FindObjectOfType search behind Instance.
        /// </summary>
        static void EditorUpdate()
        {
			if(HttpClient.HasInstance && !Application.isPlaying)
			{
				HttpClient.Instance.Update();
			}
        }

        /// <summary>
        /// Runs each frame, and from EditorUpdate. It refreshes Progress first, then starts at most
        /// one waiting request, and only when the slot is free, the engine isn't paused and the
        /// head's LaunchDate (UTC) has arrived.
        /// </summary>
        public virtual void Update()
        {
            UpdateProgress();

            if (PendingRequest == null && !_paused)
            {
                if (WaitingRequests.Count > 0)
                {
					WaitingRequest wr=Peek(WaitingRequests);
					if(DateTime.UtcNow>=wr.request.LaunchDate)
					{
				        wr= Dequeue(WaitingRequests);
				        _PerformRequest(wr.request, wr.url, wr.form, wr.headers);
					}
                }
            }
        }
		
		void PauseEngine(bool paused)
		{
            _paused = paused;
		}

        /// <summary>
        /// Returns true while anything is in flight or queued. A request held by a paused engine
        /// also counts.
        /// </summary>
        public bool HasRequestsRunning()
        {
			return PendingRequest != null || WaitingRequests.Count > 0;
		}
		
		/// <summary>
		/// Drops queued requests without calling OnComplete on them; _EndWaitingRequestsWithError
		/// is the way to complete them with an error instead.
		/// </summary>
		public void ClearWaitingRequests()
		{
			_waitingRequests.Clear();
		}

		
		/// <summary>
		/// Works only while the engine is paused with a held request. It unpauses, then empties the
		/// slot so that _PerformRequest can claim it again. It resets the request to Pending and
		/// resends it with the url, form and headers stored on the request itself.
		/// </summary>
		public void RestartPendingRequest()
		{
			if(PendingRequest!=null && _paused)
			{
				PauseEngine(false);
				
				HttpRequest request=PendingRequest;
	            if (request != null)
	            {
	                PendingRequest = null;
	                request.Restart(HttpRequestState.Pending);
					_PerformRequest(request, request.Url, request.RequestForm, request.Headers);
	            }
	            else
	            {
					Logger.LogError(this.GetType().Name, "The request in pending list is null.");
	            }
			}
	        else
	        {
	            if (!_paused)
	            {
					Logger.LogError(this.GetType().Name, "The engine must be paused to restart a pending request.");
	            }
	            else if (PendingRequest == null)
	            {
					Logger.LogError(this.GetType().Name, "There is no pending request to restart.");
	            }
	        }
		}

		/// <summary>
		/// Gives up on the held request by unpausing and completing it with Error. It does nothing
		/// when the engine isn't paused or nothing is held. PendingRequest is not cleared here, so
		/// Update starts nothing until _EndRequest or _AbortRequest frees the slot.
		/// </summary>
		public void TerminatePendingRequest()
		{
			if(PendingRequest!=null && _paused)
			{
                PauseEngine(false);
				this.PendingRequest.OnComplete(HttpRequestState.Error, true);
			}
		}

        /// <summary>
        /// Appends to the back of the queue. Nothing starts until a later Update finds the slot
        /// free.
        /// </summary>
        public void _AddToRequestQueue(HttpRequest request, string url, WWWForm form, Dictionary<string, string> headers)
        {
			Enqueue(WaitingRequests, new WaitingRequest(request,url,form,headers));
        }
		        
        /// <summary>
        /// Only a request in the Pending state starts. It claims the single slot, receives the
        /// configured retry budget, and has its send coroutine started by the subclass.
        /// </summary>
        protected virtual void _PerformRequest(HttpRequest request, string url, WWWForm form, Dictionary<string, string> headers)
        {
            if (request.State == HttpRequestState.Pending)
            {
				request.RequestRetryCount=RequestRetryCount;
				PendingRequest = request;
	            if (NetworkDebugMode)
	            {
	                request._PrintRequest();
	            }
                StartRequestOperation(_SendHttpRequest(request, url, form, headers),request.GetType().Name);
            }
            else
            {
				Logger.LogError(this.GetType().Name, "Cannot perform a request which is not pending. Current state : " + request.State);
            }
        }

        /// <summary>
        /// Expects the request to be in the Aborted state already. If it is the in-flight request,
        /// the slot is cleared; otherwise its first match is removed from the queue. A request
        /// found in neither place is ignored without a log when the queue is non-empty, and is
        /// logged only when the queue is empty.
        /// </summary>
        public virtual void _AbortRequest(HttpRequest request)
        {
            if (request.State == HttpRequestState.Aborted)
            {
                if (PendingRequest == request)
                {
                    PendingRequest = null;
                }
				else if(_waitingRequests.Count>0)
				{
					for(LinkedListNode<WaitingRequest> wr = _waitingRequests.First; wr != null; wr = wr.Next)
					{
						if(wr.Value.request==request)
						{
							_waitingRequests.Remove(wr);
							break;
						}
					}
				}
				else
				{
					Logger.LogError(this.GetType().Name, "Cannot abort a request which is not in pending or waiting list.");
				}
            }
            else
            {
				Logger.LogError(this.GetType().Name, "Cannot abort a request which is not in aborted state.");
            }
        }

        /// <summary>
        /// Accepts only the in-flight request, and only in the Done or Error state. It records the
        /// request's duration and byte counts in the stats and frees the slot, so Update can start
        /// the next request.
        /// </summary>
        public virtual void _EndRequest(HttpRequest request)
        {
            if (request.State == HttpRequestState.Done || request.State == HttpRequestState.Error)
            {
                if (PendingRequest == request)
                {
					_httpStats.AddRequest(request, request.Duration, request.BytesDownloaded, request.BytesUploaded);
                    PendingRequest = null;
                }
                else
                {
					Logger.LogError(this.GetType().Name, "Cannot end a request which is not in pending list.");
                }
            }
            else
            {
				Logger.LogError(this.GetType().Name, "Cannot end a request which is not in Done/Error state.");
            }
        }

        /// <summary>
        /// Fails every queued request in FIFO order. Each one gets error code 10023 and the request
        /// handler's message for that code, then completes with Error.
        /// </summary>
        public void _EndWaitingRequestsWithError()
        {
			while (WaitingRequests.Count > 0)
            {
                WaitingRequest wr = Dequeue(WaitingRequests);
                HttpRequest request = wr.request;
                request.Response.ErrorCode = 10023u;
				request.Response.ErrorMessage=request.GetType().ToString()+" : "+request.HttpErrorHandler.GetErrorMessageFromCode(request.Response.ErrorCode);
				request.OnComplete(HttpRequestState.Error, false);
            }
        }
        
		public string GetStatsAsString()
		{
			return this.HttpStats.ToString();
		}

		public List<HttpRequestStats> GetIndividualStats()
		{
			return this.HttpStats.RequestStats;
		}
		
		/// <summary>
		/// Performs one attempt of a request as a coroutine. A retry runs as a nested call to this
		/// same method, so the chain nests one level deeper for each retry.
		/// </summary>
		IEnumerator _SendHttpRequest(HttpRequest request, string url, WWWForm form, Dictionary<string,string> headers)
		{
            // The Stopwatch measures real elapsed time for Duration, while TimeStart and TimeEnd
            // use scaled game time.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
			request.TimeStart = Time.time;
			// The wait loop compares against Time.time, which follows Time.timeScale. With a time
			// scale of 0, this time-out never expires.
			float timeOut = GetRequestTimeOut(request);
            WWW www = null;
            // Without a form the call is a GET. With a form it is a POST carrying form.data and
            // the headers, and headers must then be non-null because they are enumerated.
            if (form == null) 
            {
                www = new WWW(url);
            } 
            else 
            {
	            www = new WWW(url, form.data, headers);
				// Estimates the upload size as the body bytes plus each header key and value
				// counted as UTF-16. For example, a header "Accept": "json" adds 12 + 8 = 20
				// bytes.
				request.BytesUploaded=form.data.Length;
                foreach(KeyValuePair<string,string> header in headers)
                {
                    request.BytesUploaded+=Encoding.Unicode.GetByteCount(header.Key);
                    request.BytesUploaded+=Encoding.Unicode.GetByteCount(header.Value);
                }
            }
            request.UnityHttpRequest=www;
	        // Polls once per frame until the download finishes or the time-out elapses. On a
	        // time-out the WWW is left unfinished, and ProcessResponse sets the outcome.
	        while (!www.isDone && (Time.time-request.TimeStart) < timeOut)
	        {
	            request.OnHttpUploadProgress(www.uploadProgress);
	            request.OnHttpDownloadProgress(www.progress);
	            yield return null;
	        }
	
	        request.Response.ProcessResponse(request,www, request.HttpErrorHandler);
			// bytesDownloaded is read only while the response hasn't been disposed.
			if(!request.Response.IsDisposed())
			{
	        	request.BytesDownloaded=www.bytesDownloaded;
			}
	        if (request.Response.IsSuccess())
	        {
                stopwatch.Stop();
                request.TimeEnd = Time.time;
                request.Duration=stopwatch.Elapsed;
		        TerminateRequest(request, HttpRequestState.Done);
	        }
	        else
	        {
				// Retries only on a time-out status, while retries remain and offline mode is off.
				// Each failed attempt is recorded in the stats with its own elapsed time. For
				// example, a RequestRetryCount of 2 allows up to three attempts: the count goes
				// 2→1 and then 1→0, and the third time-out terminates with Error.
				if(request.Response.ErrorCode==(uint)HttpStatus.RequestTimeOut && request.RequestRetryCount>0 && !AllowOfflineMode)
				{
					request.Duration=stopwatch.Elapsed;
					_httpStats.AddRequest(request, request.Duration, request.BytesDownloaded, request.BytesUploaded);
	                request.RequestRetryCount -= 1;
	                yield return new WaitForSeconds(TimeBetweenRequestRetriesInSeconds);
	                if(NetworkDebugMode)
	                {
	                    Logger.LogWarning(this.GetType().Name, "Retry request [" + request.Response.ErrorMessage + "] " + request.GetType() + ". Still " + request.RequestRetryCount + " retries left.",this);
	                }
	                // The outer attempt waits for the retry and then ends. The retry calls
	                // TerminateRequest itself, so this level does not.
	                yield return ExecuteRequestOperation(_SendHttpRequest(request, url, form, headers));
				}
				else
				{
	                stopwatch.Stop();
	                request.TimeEnd = Time.time;
	                request.Duration=stopwatch.Elapsed;
					TerminateRequest(request, HttpRequestState.Error);
				}
	        }
		}

        /// <summary>
        /// Tells listeners whether the request succeeded. With no handler, or with no HTTP error,
        /// it completes the request. With an HTTP error, the handler may pause the engine and may
        /// complete the request, and it is told of the error last. If the handler pauses without
        /// terminating, the request stays in the slot for RestartPendingRequest or
        /// TerminatePendingRequest.
        /// </summary>
        private void TerminateRequest(HttpRequest request, HttpRequestState state)
        {
            bool hasHttpError = request.HasHttpError();
            if (_onRequestComplete != null)
            {
                _onRequestComplete(!hasHttpError);
            }

            if (_requestErrorHandler != null)
            {
                if (hasHttpError)
                {
                    if (_requestErrorHandler != null)
                    {
                        if (_requestErrorHandler.PauseEngineOnError(request))
                        {
                            PauseEngine(true);
                        }
                        if (_requestErrorHandler.TerminateOnError(request))
                        {
                            request.OnComplete(state, true);
                        }
                        _requestErrorHandler.OnRequestError(request);
                    }
                    else
                    {
                        request.OnComplete(state, true);
                    }
                }
                else
                {
                    request.OnComplete(state, true);
                }
            }
            else
            {
                request.OnComplete(state, true);
            }
        }

        /// <summary>
        /// Progress is the in-flight request's GlobalProgress divided by the total number of
        /// requests. For example, a GlobalProgress of 0.5 with two waiting gives 0.5 / 3 ≈ 0.17. It
        /// reads 1 when idle and 0 when only waiting requests exist.
        /// </summary>
        public void UpdateProgress()
        {
            float requestsCount = (PendingRequest != null ? 1 : 0) + WaitingRequests.Count;
            if (requestsCount == 0)
            {
                Progress = 1;
            }
            else if (PendingRequest != null)
            {
                Progress = PendingRequest.GlobalProgress / requestsCount;
            }
            else
            {
                Progress = 0;
            }
            _httpStats.Progress = Progress;
        }

        /// <summary>
        /// Accepts a handler only when none is set or the same one is passed again. A null argument
        /// is ignored.
        /// </summary>
        public void ConnectErrorHandler(IHttpRequestErrorHandler requestErrorHandler)
        {
            if (_requestErrorHandler != null && requestErrorHandler != null && _requestErrorHandler != requestErrorHandler)
            {
                Logger.LogError(this.GetType().Name, "Only one request error handler allowed. First disconnect the previous handler before connecting another.");
            }
            else if (requestErrorHandler != null)
            {
                _requestErrorHandler = requestErrorHandler;
            }
        }

        /// <summary>
        /// Clears the handler unless a different one is connected. Passing null clears whatever
        /// handler is connected.
        /// </summary>
        public void DisconnectErrorHandler(IHttpRequestErrorHandler requestErrorHandler)
        {
            if (_requestErrorHandler != null && requestErrorHandler != null && _requestErrorHandler != requestErrorHandler)
            {
                Logger.LogError(this.GetType().Name, "You cannot disconnect a non connected error handler.");
            }
            else
            {
                _requestErrorHandler = null;
            }
        }
        #region Private --------------------------------------------------------------

        /// <summary>
        /// Any TimeOut value not listed falls back to the long time-out.
        /// </summary>
        public float GetRequestTimeOut(HttpRequest request)
        {
            switch (request.TimeOut)
            {
                case HttpTimeOut.Short:
                    return _requestTimeOutShort;
                case HttpTimeOut.Normal:
                    return _requestTimeOutNormal;
                case HttpTimeOut.Long:
                    return _requestTimeOutLong;
                default:
                    return _requestTimeOutLong;
            }
        }

        
        private void Enqueue(LinkedList<WaitingRequest> queue, WaitingRequest request)
        {
            queue.AddLast(request);
        }

        private void AddFirst(LinkedList<WaitingRequest> queue, WaitingRequest request)
        {
			queue.AddFirst(request);
        }

        /// <summary>
        /// Dequeue and Peek need a non-empty list; their callers check Count first.
        /// </summary>
        private WaitingRequest Dequeue(LinkedList<WaitingRequest> queue)
        {
            WaitingRequest request = queue.First.Value;
            queue.RemoveFirst();
            return request;
        }

        private WaitingRequest Peek(LinkedList<WaitingRequest> queue)
        {
            return queue.First.Value;
        }
        #endregion
    }
}
