using System;

namespace Drasario.Network
{
    /// <summary>
    /// What one sent request cost: its duration.
    /// </summary>
    [Serializable]
    public class HttpRequestStats
    {
        public TimeSpan Duration;
    }
}
