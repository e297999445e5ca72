/*
 * Customer data read back from the customer endpoints: id, name, account number, and active and
 * deleted flags.
 */
namespace Braritor.DownloadPortal.ViewModels
{
    public class CustomerViewModel
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? AccountNumber { get; set; }
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }
    }
}
