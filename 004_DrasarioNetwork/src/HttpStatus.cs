namespace Drasario.Network
{
    /// <summary>
    /// HTTP status codes the client acts on; error codes are stored as uint and cast to and from
    /// this enum.
    /// </summary>
    public enum HttpStatus : uint
    {
        Success = 200,
        BadRequest = 400,
        RequestTimeOut = 408
    }
}
