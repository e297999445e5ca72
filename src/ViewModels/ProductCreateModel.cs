/*
 * Product code with active and deleted flags; Trim strips surrounding whitespace from the code and
 * leaves a null code null.
 */
namespace Braritor.DownloadPortal.ViewModels
{
    public class ProductCreateModel
    {
        public string? Code { get; set; }
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }

        public void Trim()
        {
            Code = Code?.Trim();
        }
    }
}
