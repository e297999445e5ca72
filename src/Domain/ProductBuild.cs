/*
 * One downloadable version of a product, linked by ProductId; CustomerService lists it only while
 * it is active, not deleted, and its ExpirationDate, when set, is not before the UTC date.
 */
namespace Braritor.DownloadPortal.Domain
{
    public class ProductBuild
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public string? Version { get; set; }
        public string? Description { get; set; }
        public string? FileName { get; set; }
        /// <summary>
        /// A share link on the NextCloud file server.
        /// </summary>
        public string? DownloadLink { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }
    }
}
