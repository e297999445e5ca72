/*
 * Holds only the download link given when a build is made.
 */
namespace Braritor.DownloadPortal.ViewModels
{
    public class ProductBuildCreateModel
    {
        public string? DownloadLink { get; set; }
    }
}
