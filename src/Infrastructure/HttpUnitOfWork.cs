/*
 * Wraps the application context together with the caller's identity, read from the current HTTP
 * request's claims.
 */
using Microsoft.AspNetCore.Http;

namespace Braritor.DownloadPortal.Infrastructure
{
    /// <summary>
    /// The data access of one request, with the user who made it.
    /// </summary>
    public class HttpUnitOfWork : IUnitOfWork
    {
        public HttpUnitOfWork(ApplicationDbContext context, IHttpContextAccessor httpAccessor)
        {
            Context = context;
            // Claims are read once here and trimmed; each is null outside a request or when the
            // claim is absent.
            UserId = httpAccessor.HttpContext?.User.FindFirst("sub")?.Value?.Trim();
            UserName = httpAccessor.HttpContext?.User.FindFirst("name")?.Value?.Trim();
        }

        public ApplicationDbContext Context { get; }
        public string? UserId { get; }
        public string? UserName { get; }

        public Task<int> SaveChangesAsync()
        {
            return Context.SaveChangesAsync();
        }
    }
}
