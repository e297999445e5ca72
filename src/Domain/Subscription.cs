/*
 * Grants a customer a product; CustomerService offers the product's builds while IsActive and
 * ExpirationDate is null or not past.
 */
namespace Braritor.DownloadPortal.Domain
{
    public class Subscription
    {
        public int Id { get; set; }
        public int CustomerId { get; set; }
        public Customer Customer { get; set; } = null!;
        public int ProductId { get; set; }
        public Product Product { get; set; } = null!;
        public bool IsActive { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }
}
