/*
 * Product fields as read back: id, code, and active and deleted flags.
 */
namespace Braritor.DownloadPortal.ViewModels
{
    public class ProductViewModel
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }
    }
}
