namespace Drasario.Network
{
    /// <summary>
    /// Receives a request's progress and completion; HasHttpError decides whether the request
    /// counts as failed.
    /// </summary>
    public interface IHttpRequestListener
    {
        void OnHttpComplete(HttpRequest request);
        void OnHttpUploadProgress(HttpRequest request, float progress);
        void OnHttpDownloadProgress(HttpRequest request, float progress);
        bool HasHttpError(HttpRequest request);
    }
}
