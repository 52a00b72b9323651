namespace Drasario.Network
{
    /// <summary>
    /// Sign-in state kept by the client.
    /// </summary>
    public enum SigninState
    {
        None
    }
}
