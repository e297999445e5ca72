/*
 * Holds a shared EventId, number 101, for logging database creation and seeding errors.
 */
using Microsoft.Extensions.Logging;

namespace Braritor.DownloadPortal.Infrastructure
{
    public static class LoggingEvents
    {
        public static readonly EventId INIT_DATABASE = new EventId(101, "Error whilst creating and seeding database");
    }
}
