namespace LEGO.BCL
{
    /// <summary>
    /// Handed in by the caller through HttpDownloader.SetHttpErrorHandler.
    /// </summary>
    public interface IHttpErrorHandler
    {
        void OnHttpError(string url, int statusCode, string message);
    }
}
