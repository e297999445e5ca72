/*
 * Records and removes download history through the unit of work. Creating or updating stamps the
 * record with the user from the unit of work and the current UTC time, overwriting what the caller
 * set. Queries list a customer's records newest first. The bulk deletes load the matching records,
 * remove them and save once, answering how many went.
 */
using Microsoft.EntityFrameworkCore;
using Braritor.DownloadPortal.Domain;
using Braritor.DownloadPortal.Infrastructure.Services.Interfaces;

namespace Braritor.DownloadPortal.Infrastructure.Services
{
    public class DownloadHistoryService : IDownloadHistoryService
    {
        private readonly IUnitOfWork _unitOfWork;

        public DownloadHistoryService(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Records a first download by the signed-in user, now.
        /// </summary>
        public async Task<(bool, string[])> CreateDownloadHistoryAsync(DownloadHistory downloadHistory)
        {
            // Caller-set UserId, UserName and DownloadDate are replaced; outside a request the
            // user fields become null.
            SetDownloader(downloadHistory);
            _unitOfWork.Context.DownloadHistories.Add(downloadHistory);
            await _unitOfWork.SaveChangesAsync();
            return (true, Array.Empty<string>());
        }

        /// <summary>
        /// Records a re-download by the signed-in user, now.
        /// </summary>
        public async Task<(bool, string[])> UpdateDownloadHistoryAsync(DownloadHistory downloadHistoryInDb)
        {
            // Nothing else is attached, so this saves only for a record already tracked by this
            // context, such as one from GetDownloadHistoryByIdAsync.
            SetDownloader(downloadHistoryInDb);
            await _unitOfWork.SaveChangesAsync();
            return (true, Array.Empty<string>());
        }

        public Task<DownloadHistory?> GetDownloadHistoryByIdAsync(int id)
        {
            return _unitOfWork.Context.DownloadHistories.FirstOrDefaultAsync(h => h.Id == id);
        }

        public Task<List<DownloadHistory>> GetDownloadHistoryAsync(int customerId, int pageNumber, int pageSize)
        {
            return _unitOfWork.Context.DownloadHistories.Where(h => h.CustomerId == customerId)
                .OrderByDescending(h => h.DownloadDate).Page(pageNumber, pageSize).ToListAsync();
        }

        public Task<List<DownloadHistory>> GetDownloadHistoryAsync(int customerId, string productCode, int pageNumber, int pageSize)
        {
            // The product id query is not run here; EF composes it into the history query as a
            // subquery, and a code matching no product gives an empty page.
            var productIds = _unitOfWork.Context.Products.Where(p => p.Code == productCode).Select(p => p.Id);
            return _unitOfWork.Context.DownloadHistories.Where(h => h.CustomerId == customerId && productIds.Contains(h.ProductId))
                .OrderByDescending(h => h.DownloadDate).Page(pageNumber, pageSize).ToListAsync();
        }

        /// <summary>
        /// The download history of all the customer's users.
        /// </summary>
        public Task<List<DownloadHistory>> GetDownloadHistoryForCustomerUserAsync(int customerId, int pageNumber, int pageSize)
        {
            // It returns the same records as GetDownloadHistoryAsync for the customer, with every
            // user included.
            return GetDownloadHistoryAsync(customerId, pageNumber, pageSize);
        }

        public async Task<(bool, string[])> DeleteDownloadHistoryAsync(DownloadHistory downloadHistory)
        {
            _unitOfWork.Context.DownloadHistories.Remove(downloadHistory);
            await _unitOfWork.SaveChangesAsync();
            return (true, Array.Empty<string>());
        }

        public Task<(bool, int, string[])> DeleteCustomerDownloadHistoryAsync(int customerId)
        {
            return DeleteAsync(_unitOfWork.Context.DownloadHistories.Where(h => h.CustomerId == customerId));
        }

        public Task<(bool, int, string[])> DeleteProductDownloadHistoryAsync(int productId)
        {
            return DeleteAsync(_unitOfWork.Context.DownloadHistories.Where(h => h.ProductId == productId));
        }

        /// <summary>
        /// Removes the records downloaded before the given time, or before now when none is given.
        /// </summary>
        public Task<(bool, int, string[])> PurgeDownloadHistoryAsync(DateTime? expirationDate)
        {
            // ToUniversalTime treats an unspecified or local time as local and leaves a UTC one
            // unchanged, matching the UTC stamps of SetDownloader.
            var before = (expirationDate ?? DateTime.UtcNow).ToUniversalTime();
            return DeleteAsync(_unitOfWork.Context.DownloadHistories.Where(h => h.DownloadDate < before));
        }

        private async Task<(bool, int, string[])> DeleteAsync(IQueryable<DownloadHistory> downloadHistories)
        {
            // Records are loaded so they can be counted and removed as tracked entities; the
            // answer's flag is always true once saving succeeds.
            var records = await downloadHistories.ToListAsync();
            _unitOfWork.Context.DownloadHistories.RemoveRange(records);
            await _unitOfWork.SaveChangesAsync();
            return (true, records.Count, Array.Empty<string>());
        }

        private void SetDownloader(DownloadHistory downloadHistory)
        {
            downloadHistory.UserId = _unitOfWork.UserId;
            downloadHistory.UserName = _unitOfWork.UserName;
            // UTC time, so records compare consistently with the purge cutoff.
            downloadHistory.DownloadDate = DateTime.UtcNow;
        }
    }
}
