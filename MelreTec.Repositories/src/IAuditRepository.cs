/*
 * Declares an audit event store: opening and closing its database, adding single or batched
 * events, and querying, counting and paging events by date range.
 */
using System;

namespace MelreTec.Repositories
{
    public interface IAuditRepository
    {
        void EnsureDatabaseExists();
        void CloseConnection();
        void AddAuditEvent(string eventType, string eventUser, string eventComment, string additionalInfo = null);
        /// <summary>
        /// Each batched event is a type and description pair, and every event in the batch shares
        /// one user name.
        /// </summary>
        void AddAuditEvents(System.Collections.Generic.IEnumerable<(string EventType, string Description)> events, string userName);
        System.Data.DataTable GetAuditEvents(DateTime startDate, DateTime endDate, string? eventType = null, int limit = 0, int offset = 0, int maxId = 0);
        int GetAuditEventCount(DateTime startDate, DateTime endDate, string? eventType = null, int maxId = 0);
        int GetLatestAuditEventId();
    }
}
