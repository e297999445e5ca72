/*
 * Adds an Id to the inherited product code and flags.
 */
namespace Braritor.DownloadPortal.ViewModels
{
    public class ProductEditModel : ProductCreateModel
    {
        public int Id { get; set; }
    }
}
