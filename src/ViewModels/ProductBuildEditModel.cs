/*
 * Adds an Id to the inherited build create model's download link.
 */
namespace Braritor.DownloadPortal.ViewModels
{
    public class ProductBuildEditModel : ProductBuildCreateModel
    {
        public int Id { get; set; }
    }
}
