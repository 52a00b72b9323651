using System;

namespace Drasario.Network
{
    /// <summary>
    /// What one sent request cost: its kind, outcome, duration and bytes.
    /// </summary>
    [Serializable]
    public class HttpRequestStats
    {
        public string Name;
        public string Url;
        public HttpRequestState State;
        public uint ErrorCode;
        public TimeSpan Duration;
        public float BytesDownloaded;
        public float BytesUploaded;
    }
}
