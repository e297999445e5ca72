/*
 * Adds an integer Id to the inherited customer create fields.
 */
namespace Braritor.DownloadPortal.ViewModels
{
    public class CustomerEditModel : CustomerCreateModel
    {
        public int Id { get; set; }
    }
}
