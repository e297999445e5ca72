/*
 * Stores and queries customers and lists what each may download, all through the context of the
 * unit of work. Create and update refuse an account number another customer already has, and each
 * change is saved at once. The download list joins subscriptions to product builds and filters on
 * activity and expiry in the database.
 */
using Microsoft.EntityFrameworkCore;
using Braritor.DownloadPortal.Domain;
using Braritor.DownloadPortal.Infrastructure.Services.Interfaces;

namespace Braritor.DownloadPortal.Infrastructure.Services
{
    public class CustomerService : ICustomerService
    {
        private readonly IUnitOfWork _unitOfWork;

        public CustomerService(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public async Task<(bool, string[])> CreateCustomerAsync(Customer customer)
        {
            // A matching account number on any customer, deleted or not, refuses the new one.
            if (await _unitOfWork.Context.Customers.AnyAsync(c => c.AccountNumber == customer.AccountNumber))
            {
                return (false, new[] { $"Customer with account number = {customer.AccountNumber} already exists." });
            }

            _unitOfWork.Context.Customers.Add(customer);
            await _unitOfWork.SaveChangesAsync();
            return (true, Array.Empty<string>());
        }

        public Task<List<Customer>> GetCustomersAsync(int pageNumber, int pageSize)
        {
            // Ordering by Id before paging keeps each page's contents fixed between calls.
            return _unitOfWork.Context.Customers.OrderBy(c => c.Id).Page(pageNumber, pageSize).ToListAsync();
        }

        public Task<Customer?> GetCustomerByIdAsync(int id)
        {
            return _unitOfWork.Context.Customers.FirstOrDefaultAsync(c => c.Id == id);
        }

        public List<Customer> Search(Func<Customer, bool> predicate)
        {
            // With a Func rather than an expression, the filter binds to LINQ to Objects, so every
            // customer is read untracked and then filtered in memory.
            return _unitOfWork.Context.Customers.AsNoTracking().Where(predicate).ToList();
        }

        /// <summary>
        /// Copies the edited values onto the stored customer.
        /// </summary>
        public async Task<(bool, string[])> UpdateCustomerAsync(Customer customerInDb, Customer customer)
        {
            // The stored customer itself is excluded: with customers 1 "A100" and 2 "B200",
            // updating 1 to "B200" fails, while keeping "A100" passes.
            if (await _unitOfWork.Context.Customers.AnyAsync(c => c.Id != customerInDb.Id && c.AccountNumber == customer.AccountNumber))
            {
                return (false, new[] { $"Customer with account number = {customer.AccountNumber} already exists." });
            }

            // SetValues copies the edited scalar values onto the tracked entity, so only changed
            // columns are written on save.
            _unitOfWork.Context.Entry(customerInDb).CurrentValues.SetValues(customer);
            await _unitOfWork.SaveChangesAsync();
            return (true, Array.Empty<string>());
        }

        public async Task<(bool, string[])> DeleteCustomerAsync(Customer customer)
        {
            _unitOfWork.Context.Customers.Remove(customer);
            await _unitOfWork.SaveChangesAsync();
            return (true, Array.Empty<string>());
        }

        /// <summary>
        /// Each build of each product the customer subscribes to, where the subscription and the
        /// build are active, not deleted and not expired (by UTC date).
        /// </summary>
        public Task<List<Download>> GetDownloadsAsync(int customerId, int pageNumber, int pageSize)
        {
            // Expiry compares against the start of the current UTC day, so a date at midnight
            // today still counts while one from yesterday does not.
            var today = DateTime.UtcNow.Date;
            var context = _unitOfWork.Context;
            // Each row is one subscription and one build of its product, so a customer with two
            // qualifying subscriptions to a product sees each build twice.
            var downloads = from s in context.Subscriptions
                            join b in context.ProductBuilds on s.ProductId equals b.ProductId
                            where s.CustomerId == customerId && s.IsActive && (s.ExpirationDate == null || s.ExpirationDate >= today)
                                && b.IsActive && !b.IsDeleted && (b.ExpirationDate == null || b.ExpirationDate >= today)
                            orderby s.Product.Code, b.Id
                            select new Download
                            {
                                // The product fields come through the subscription's Product
                                // navigation, which the query translates into a join.
                                ProductId = s.ProductId,
                                ProductBuildId = b.Id,
                                SubscriptionId = s.Id,
                                Code = s.Product.Code,
                                FileName = b.FileName,
                                ProductBuildVersion = b.Version,
                                ExpirationDate = b.ExpirationDate,
                                DownloadLink = b.DownloadLink
                            };
            return downloads.Page(pageNumber, pageSize).ToListAsync();
        }
    }
}
