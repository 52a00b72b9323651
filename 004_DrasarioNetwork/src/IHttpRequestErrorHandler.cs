namespace Drasario.Network
{
    /// <summary>
    /// Connected to the client to decide what a failed request does: pause the client, complete
    /// the request, and be told of the error.
    /// </summary>
    public interface IHttpRequestErrorHandler
    {
        bool PauseEngineOnError(HttpRequest request);
        bool TerminateOnError(HttpRequest request);
        void OnRequestError(HttpRequest request);
    }
}
