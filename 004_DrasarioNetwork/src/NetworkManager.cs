using System.Collections;
using UnityEngine;

namespace Drasario.Network
{
    /// <summary>
    /// The client the scene holds: runs the request coroutines on this behaviour, and says whether
    /// outgoing requests are gzipped.
    /// </summary>
    public class NetworkManager : HttpClient
    {
        [HideInInspector]
        private bool _gzipCompress;

        [HideInInspector]
        public bool GzipCompress
        {
            get { return _gzipCompress; }
            set { _gzipCompress = value; }
        }

        /// <summary>
        /// The engine's coroutines, since the request coroutine waits with WaitForSeconds between
        /// retries.
        /// </summary>
        protected override void StartRequestOperation(IEnumerator operation, string name)
        {
            StartCoroutine(operation);
        }

        /// <summary>
        /// A retry runs nested: the yielded enumerator is run to its end before the caller goes on.
        /// </summary>
        protected override IEnumerator ExecuteRequestOperation(IEnumerator request)
        {
            return request;
        }
    }
}
