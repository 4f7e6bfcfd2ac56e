/*
 * Batch delete data shapes: the request lists items holding only a mac, and the response holds a
 * res flag and failed items.
 */
using System.Collections.Generic;

namespace HealthMonitor.Shared.Persistence.Http;

    public class VortexBatchDeleteItem
    {
        public string mac { get; set; }
    }

    public class VortexBatchDeleteRequest
    {
        public List<VortexBatchDeleteItem> items { get; set; }
    }

    /// <summary>
    /// Repeats mac rather than inheriting from VortexBatchDeleteItem.
    /// </summary>
    public class VortexBatchDeleteFailedItem
    {
        public string mac { get; set; }
        public string reason { get; set; }
    }

    public class VortexBatchDeleteResponse
    {
        public bool res { get; set; }

        public List<VortexBatchDeleteFailedItem> failedItems { get; set; }
    }
