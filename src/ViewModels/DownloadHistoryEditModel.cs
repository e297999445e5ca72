/*
 * Adds the Id of an existing history record to the create fields.
 */
namespace Braritor.DownloadPortal.ViewModels
{
    public class DownloadHistoryEditModel : DownloadHistoryCreateModel
    {
        public int Id { get; set; }
    }
}
