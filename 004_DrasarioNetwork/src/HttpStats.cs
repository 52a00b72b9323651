/*
 * Accumulates the cost of sent requests: AddRequest appends a per-request entry and adds the
 * duration, the bytes transferred and the request's gzip savings to running totals, and ToString
 * reports them. Progress is only stored and printed here, and its value comes from whoever sets
 * it.
 */
using System;
using System.Collections.Generic;

namespace Drasario.Network
{
    /// <summary>
    /// Totals over the requests the client sent, with one entry per sent attempt.
    /// </summary>
    [Serializable]
    public class HttpStats
    {
        private List<HttpRequestStats> _requestStats = new List<HttpRequestStats>();
        private float _progress;
        private TimeSpan _totalDuration;
        private float _bytesDownloaded;
        private float _bytesUploaded;
        private float _bytesInSaved;
        private float _bytesOutSaved;

        public List<HttpRequestStats> RequestStats
        {
            get { return _requestStats; }
        }

        public float Progress
        {
            get { return _progress; }
            set { _progress = value; }
        }

        /// <summary>
        /// Requests marked IgnoreStats are not counted.
        /// </summary>
        public void AddRequest(HttpRequest request, TimeSpan duration, float bytesDownloaded, float bytesUploaded)
        {
            // An ignored request changes neither the list nor any total, so the request count and
            // the sums stay in step.
            if (request.IgnoreStats)
            {
                return;
            }

            HttpRequestStats stats = new HttpRequestStats();
            stats.Duration = duration;
            _requestStats.Add(stats);

            // For example, two counted calls of 1 s and 2 s give a total duration of 3 s.
            _totalDuration += duration;
            _bytesDownloaded += bytesDownloaded;
            _bytesUploaded += bytesUploaded;
            // The saved byte counts are read from the request itself, not passed in like the
            // transfer sizes.
            _bytesInSaved += request.BytesInSaved;
            _bytesOutSaved += request.BytesOutSaved;
        }

        public override string ToString()
        {
            return "Requests : " + _requestStats.Count + "\n" +
                "Duration : " + _totalDuration + "\n" +
                "Downloaded : " + _bytesDownloaded + " bytes (" + _bytesInSaved + " saved by gzip)\n" +
                "Uploaded : " + _bytesUploaded + " bytes (" + _bytesOutSaved + " saved by gzip)\n" +
                "Progress : " + _progress;
        }
    }
}
