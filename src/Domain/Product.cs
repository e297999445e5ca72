namespace Braritor.DownloadPortal.Domain
{
    public class Product
    {
        public int Id { get; set; }
        /// <summary>
        /// The ship code, unique among products.
        /// </summary>
        public string Code { get; set; } = "";
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }
    }
}
