using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Network
{
    public class HttpMessage
    {
        protected Dictionary<string, string> _headers = new Dictionary<string, string>();
        private WWW _unityHttpRequest;
        private byte[] _HttpBody;
        public WWW UnityHttpRequest
        {
            get { return _unityHttpRequest; }
            set { _unityHttpRequest = value; }
        }
        public byte[] HttpBody
        {
            get 
            {
                // The body is cached after the first read, so later changes to UnityHttpRequest
                // don't show up until HttpBody is set back to null.
                if (_HttpBody == null && UnityHttpRequest!=null)
                {
                    _HttpBody = UnityHttpRequest.bytes;
                }
                return _HttpBody;
            }
            set { _HttpBody = value; }
        }
        public virtual Dictionary<string, string> Headers
        {
            get { return _headers; }
            set { _headers = value; }
        }
        #region Request override methods

        /// <summary>
        /// Restart keeps the headers so the message can be sent again; Reset clears them as well.
        /// </summary>
        public virtual void Restart()
        {
            UnityHttpRequest = null;
            HttpBody = null;
        }

        public virtual void Reset()
        {
            UnityHttpRequest = null;
            HttpBody = null;
            Headers.Clear();
        }
        #endregion
    }
}
