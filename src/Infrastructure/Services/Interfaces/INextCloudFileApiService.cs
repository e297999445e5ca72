namespace Braritor.DownloadPortal.Infrastructure.Services.Interfaces
{
    public interface INextCloudFileApiService
    {
        /// <summary>
        /// The given links that are still shared on the NextCloud server.
        /// </summary>
        List<string> GetValidLinks(List<string> links);
    }
}
