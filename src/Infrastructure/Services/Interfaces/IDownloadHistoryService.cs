using Braritor.DownloadPortal.Domain;

namespace Braritor.DownloadPortal.Infrastructure.Services.Interfaces
{
    /// <summary>
    /// A page number and a page size of -1 each ask for the whole list; lists are newest first.
    /// The bulk deletes and the purge answer how many records they removed.
    /// </summary>
    public interface IDownloadHistoryService
    {
        Task<(bool, string[])> CreateDownloadHistoryAsync(DownloadHistory downloadHistory);
        Task<(bool, string[])> UpdateDownloadHistoryAsync(DownloadHistory downloadHistoryInDb);
        Task<DownloadHistory?> GetDownloadHistoryByIdAsync(int id);
        Task<List<DownloadHistory>> GetDownloadHistoryAsync(int customerId, int pageNumber, int pageSize);
        Task<List<DownloadHistory>> GetDownloadHistoryAsync(int customerId, string productCode, int pageNumber, int pageSize);
        Task<List<DownloadHistory>> GetDownloadHistoryForCustomerUserAsync(int customerId, int pageNumber, int pageSize);
        Task<(bool, string[])> DeleteDownloadHistoryAsync(DownloadHistory downloadHistory);
        Task<(bool, int, string[])> DeleteCustomerDownloadHistoryAsync(int customerId);
        Task<(bool, int, string[])> DeleteProductDownloadHistoryAsync(int productId);
        Task<(bool, int, string[])> PurgeDownloadHistoryAsync(DateTime? expirationDate);
    }
}
