namespace Drasario.Network
{
    /// <summary>
    /// Life of a request: None until performed, Pending while queued or sent, then Done, Error or
    /// Aborted.
    /// </summary>
    public enum HttpRequestState
    {
        None,
        Pending,
        Done,
        Error,
        Aborted
    }
}
