namespace Drasario.Network
{
    /// <summary>
    /// Which of the client's timeouts (RequestTimeOutShort/Normal/Long) a request waits for.
    /// </summary>
    public enum HttpTimeOut
    {
        Short,
        Normal,
        Long
    }
}
