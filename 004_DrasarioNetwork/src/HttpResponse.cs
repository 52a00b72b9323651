using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Drasario.Network
{
    /// <summary>
    /// The reply to a request: status as an error code (Success when the server answered without
    /// error), error text, headers and the body as text. A request keeps the same response across
    /// retries.
    /// </summary>
    public class HttpResponse : HttpMessage
    {
        private uint _errorCode = (uint)HttpStatus.Success;
        private string _errorMessage = "";
        private string _content = "";
        public byte[] _UncompressedContent;

        public uint ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }

        public string Content
        {
            get { return _content; }
            set { _content = value; }
        }

        /// <summary>
        /// The WWW is released when the request timed out, and dropped by Restart and Reset.
        /// </summary>
        public bool IsDisposed()
        {
            return UnityHttpRequest == null;
        }

        public bool IsSuccess()
        {
            return ErrorCode == (uint)HttpStatus.Success;
        }

        public bool IsFailed()
        {
            return !IsSuccess();
        }

        public bool HasCookie(string name)
        {
            foreach (KeyValuePair<string, string> header in Headers)
            {
                if (string.Equals(header.Key, "Set-Cookie", StringComparison.OrdinalIgnoreCase) && header.Value.Contains(name + "="))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the result of a finished or timed-out WWW. A WWW not done by the timeout is
        /// disposed and gives RequestTimeOut (408), which the client retries; a WWW error gives
        /// the HTTP status it starts with (0 when it has none). Messages come from the error table.
        /// </summary>
        public void ProcessResponse(HttpRequest request, WWW www, HttpErrorHandler errorHandler)
        {
            // Retries reuse this response, so the previous attempt's result is cleared first.
            Reset();
            ErrorCode = (uint)HttpStatus.Success;
            ErrorMessage = "";
            Content = "";
            _UncompressedContent = null;

            if (!www.isDone)
            {
                www.Dispose();
                ErrorCode = (uint)HttpStatus.RequestTimeOut;
                ErrorMessage = errorHandler.GetErrorMessageFromCode(ErrorCode);
                return;
            }

            UnityHttpRequest = www;
            foreach (KeyValuePair<string, string> header in www.responseHeaders)
            {
                Headers[header.Key] = header.Value;
            }

            if (!string.IsNullOrEmpty(www.error))
            {
                uint status;
                string[] words = www.error.Split(' ');
                ErrorCode = uint.TryParse(words[0], out status) ? status : 0u;
                ErrorMessage = errorHandler.GetErrorMessageFromCode(ErrorCode);
            }

            HttpResponseDecompressor.DecompressResponse(request, this);
            Content = _UncompressedContent != null ? Encoding.UTF8.GetString(_UncompressedContent) : www.text;
        }
    }
}
