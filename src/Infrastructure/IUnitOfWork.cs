namespace Braritor.DownloadPortal.Infrastructure
{
    public interface IUnitOfWork
    {
        ApplicationDbContext Context { get; }

        /// <summary>
        /// The "sub" claim of the signed-in user, or null.
        /// </summary>
        string? UserId { get; }

        /// <summary>
        /// The "name" claim of the signed-in user, or null.
        /// </summary>
        string? UserName { get; }

        Task<int> SaveChangesAsync();
    }
}
