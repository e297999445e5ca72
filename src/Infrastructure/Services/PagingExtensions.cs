namespace Braritor.DownloadPortal.Infrastructure.Services
{
    public static class PagingExtensions
    {
        /// <summary>
        /// Takes page pageNumber (from 1) of pageSize items; -1 and -1 take the whole query.
        /// </summary>
        public static IQueryable<T> Page<T>(this IQueryable<T> query, int pageNumber, int pageSize)
        {
            return pageNumber > 0 && pageSize > 0 ? query.Skip((pageNumber - 1) * pageSize).Take(pageSize) : query;
        }
    }
}
