/*
 * Plain data record for one queued change: owner, id, table name, operation name, payload text and
 * an attempt counter.
 */
namespace SolleDex.Services
{
    public class SyncQueueItem
    {
        public string OwnerId { get; set; } = null!;
        public long Id { get; set; }
        public string Table { get; set; } = "";
        public string Operation { get; set; } = "";
        public string Payload { get; set; } = "";
        public int Attempts { get; set; }
    }
}
