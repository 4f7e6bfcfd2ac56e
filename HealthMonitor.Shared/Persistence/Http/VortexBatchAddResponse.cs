/*
 * Batch add data shapes: the request wraps a list of five-field items, and the response holds a
 * res flag, items extended with thingName, and failed items extended with reason.
 */
using System.Collections.Generic;

namespace HealthMonitor.Shared.Persistence.Http;

    public class VortexBatchAddItem
    {
        public string mac { get; set; }

        public string organizationID { get; set; }

        public string name { get; set; }

        public string siteID { get; set; }

        public string city { get; set; }
    }

    public class VortexBatchAddRequest
    {
        public List<VortexBatchAddItem> items { get; set; }
    }

    public class VortexBatchAddFailedItem: VortexBatchAddItem
    {
        public string reason { get; set; }
    }

    public class VortexBatchAddResponseItem : VortexBatchAddItem
    {
        public string thingName { get; set; }
    }

    /// <summary>
    /// Neither list is initialized here, so both stay null unless assigned.
    /// </summary>
    public class VortexBatchAddResponse
    {
        public bool res { get; set; }

        public List<VortexBatchAddResponseItem> items { get; set; }

        public List<VortexBatchAddFailedItem> failedItems { get; set; }
    }
