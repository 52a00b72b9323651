namespace Drasario.Network
{
    /// <summary>
    /// What was gzipped in a message; the member name is the value of the compressed cookie and of
    /// a part's compressed attribute.
    /// </summary>
    public enum HttpRequestCompressionMode
    {
        None,
        Fields,
        Binaries
    }
}
