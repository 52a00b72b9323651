/*
 * Maps numeric error codes to ids and messages loaded from a semicolon-separated text asset.
 * Reported errors are logged, may become a pending error, and are announced through
 * OnErrorMessageRaised. Only codes listed in ErrorRaised become pending, each one overwriting the
 * last, and ClearPendingError resets the state to the success status. HttpClient calls
 * GetErrorMessageFromCode when it fails queued requests.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Drasario.Common;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.Network
{
    public class HttpErrorHandler
    {
        /// <summary>
        /// Entries are keyed by code through HttpError.Equals, so when the file repeats a code, the
        /// first line wins.
        /// </summary>
        protected HashSet<HttpError> _errorSet = new HashSet<HttpError>();
        /// <summary>
        /// Codes that set a pending error in HandleError. Any other code is only logged and
        /// announced.
        /// </summary>
        protected HashSet<HttpStatus> _errorRaised = new HashSet<HttpStatus> {
                                                                              HttpStatus.RequestTimeOut, 
                                                                              HttpStatus.BadRequest 
                                                                            };
        /// <summary>
        /// Only the latest raised error is kept. The code reads Success when no error is pending.
        /// </summary>
        protected bool _hasPendingError;
        protected string _pendingErrorMessage = "";
        protected uint _pendingErrorCode = (uint)HttpStatus.Success;
        protected Action<string, string> _onErrorMessageRaised;

        #region Custom getter/setter
        public HashSet<HttpError> ErrorSet
        {
            get { return _errorSet; }
            set { _errorSet = value; }
        }

        public HashSet<HttpStatus> ErrorRaised
        {
            get { return _errorRaised; }
            set { _errorRaised = value; }
        }

        public bool HasPendingError
        {
            get { return _hasPendingError; }
            set { _hasPendingError = value; }
        }

        public string PendingErrorMessage
        {
            get { return _pendingErrorMessage; }
            set { _pendingErrorMessage = value; }
        }

        public uint PendingErrorCode
        {
            get { return _pendingErrorCode; }
            set { _pendingErrorCode = value; }
        }
        #endregion
        #region events Add/Remove
        public event Action<string, string> OnErrorMessageRaised
        {
            // Removing before adding means a listener subscribed twice is still called only once.
            add{ _onErrorMessageRaised -= value; _onErrorMessageRaised += value;}
            remove{ _onErrorMessageRaised -= value;}
        }
        #endregion
        public virtual void LoadErrors(TextAsset errorFile)
        {
            LoadErrorsFromCSV(errorFile);
        }

        /// <summary>
        /// Skips the first line as a header, skips any line starting with '#', and skips lines with
        /// fewer than two non-empty fields. Each remaining line is read as code;id, and the second
        /// field serves as both id and message. For example, "404;NotFound" adds code 404 whose id
        /// and message are both "NotFound". A non-numeric first field throws from Convert.ToUInt32.
        /// </summary>
        public virtual void LoadErrorsFromCSV(TextAsset errorFileCSV)
        {
            // Split the file into individual lines
            string[] lines = Regex.Split(errorFileCSV.text,"\r\n|\r|\n");
            for (uint i = 0; i < lines.Length; i++)
            {
                if (!lines[i].StartsWith("#"))
                {
                    // Separate the lines into their components
                    char[] delimiterChars = { ';' };
                    string[] values = lines[i].Split(delimiterChars,StringSplitOptions.RemoveEmptyEntries);
                    // RemoveEmptyEntries means blank lines and empty gaps between semicolons never
                    // count as fields, so "404;;NotFound" still yields two values.
                    if (i != 0 && values.Length >= 2)
                    {
                        ErrorSet.Add(new HttpError(Convert.ToUInt32(values[0]), values[1], values[1]));
                    }
                }
            }
        }

        /// <summary>
        /// Linear search through the set. It returns "Unknown Error" when no entry has the code.
        /// </summary>
        public string GetErrorMessageFromCode(uint errorCode)
        {
            foreach (HttpError error in ErrorSet)
            {
                if (error.ErrorCode == errorCode)
                {
                    return error.ErrorMessage;
                }
            }
            return "Unknown Error";
        }

        /// <summary>
        /// Returns the same "Unknown Error" text as the message lookup when the code is absent.
        /// </summary>
        public string GetErrorIdFromCode(uint errorCode)
        {
            foreach (HttpError error in ErrorSet)
            {
                if (error.ErrorCode == errorCode)
                {
                    return error.ErrorId;
                }
            }
            return "Unknown Error";
        }

        /// <summary>
        /// Logs the error and records it as pending if its code is in ErrorRaised. Listeners get
        /// the code as text together with the message the caller supplied.
        /// </summary>
        public virtual void HandleError(object caller, uint errorCode, string errorMessage)
        {
            Logger.LogError(this.GetType().Name, caller + " : " + errorCode + " : " + errorMessage);
            if (RaiseError(errorCode))
            {
                _hasPendingError = true;
                _pendingErrorMessage = caller + " : " + errorCode + " : " + errorMessage;
                _pendingErrorCode = errorCode;
            }
            if (_onErrorMessageRaised != null)
            {
                _onErrorMessageRaised(errorCode.ToString(), errorMessage);
            }
        }

        /// <summary>
        /// Works like the overload above, but takes the message from the loaded table. Listeners
        /// get the bare table message, while the pending message also carries the caller and the
        /// code.
        /// </summary>
        public virtual void HandleError(object caller, uint errorCode)
        {
            string message = caller + " : " + errorCode + " : " + GetErrorMessageFromCode(errorCode);
            Logger.LogError(this.GetType().Name, caller + " : " + message);
            if (RaiseError(errorCode))
            {
                _hasPendingError = true;
                _pendingErrorMessage = message;
                _pendingErrorCode = errorCode;
            }
            if (_onErrorMessageRaised != null)
            {
                _onErrorMessageRaised(errorCode.ToString(), GetErrorMessageFromCode(errorCode));
            }
        }

        public void ClearPendingError()
        {
            _hasPendingError = false;
            _pendingErrorMessage = "";
            _pendingErrorCode = (uint)HttpStatus.Success;
        }

        /// <summary>
        /// Casts the raw code to HttpStatus, so any code whose numeric value matches a status in
        /// ErrorRaised counts as raised.
        /// </summary>
        public virtual bool RaiseError(uint errorCode)
        {
            return _errorRaised.Contains((HttpStatus)errorCode);
        }

        public virtual bool RaiseError(HttpRequest request)
        {
            return _errorRaised.Contains((HttpStatus)request.Response.ErrorCode);
        }
    }
}
