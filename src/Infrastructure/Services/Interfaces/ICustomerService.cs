using Braritor.DownloadPortal.Domain;

namespace Braritor.DownloadPortal.Infrastructure.Services.Interfaces
{
    /// <summary>
    /// A page number and a page size of -1 each ask for the whole list.
    /// </summary>
    public interface ICustomerService
    {
        Task<(bool, string[])> CreateCustomerAsync(Customer customer);
        Task<List<Customer>> GetCustomersAsync(int pageNumber, int pageSize);
        Task<Customer?> GetCustomerByIdAsync(int id);
        List<Customer> Search(Func<Customer, bool> predicate);
        Task<(bool, string[])> UpdateCustomerAsync(Customer customerInDb, Customer customer);
        Task<(bool, string[])> DeleteCustomerAsync(Customer customer);
        Task<List<Download>> GetDownloadsAsync(int customerId, int pageNumber, int pageSize);
    }
}
