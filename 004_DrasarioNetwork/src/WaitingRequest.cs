/*
 * Bundles a queued request with the url, form and headers that HttpClient passes to
 * _PerformRequest once the request leaves the waiting queue.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Drasario.Network
{
    public struct WaitingRequest
    {
        public HttpRequest request;
        public string url;
        public WWWForm form;
        public Dictionary<string, string> headers;
        public WaitingRequest(HttpRequest request, string url, WWWForm form, Dictionary<string, string> headers)
        {
            this.request = request;
            this.url = url;
            this.form = form;
            this.headers = headers;
        }
    }
}
