/*
 * Plugin message shapes: an envelope with command, string payload, message type, serial number,
 * node id and an optional device; a subscription naming an event type and plugin; and an event
 * wrapper around one event whose fields are all nullable, so any may be absent.
 */
namespace Meltalix.Shared.Data.Data
{
    public class VSSPLGMessage
    {
        /// <summary>
        /// 命令
        /// </summary>
        public string? cmd { get; set; }

        /// <summary>
        /// 传输数据
        /// </summary>
        public string? data { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public VSSPLGMsgType msgType { get; set; }

        /// <summary>
        /// 流水号
        /// </summary>
        public long serial { get; set; }

        /// <summary>
        /// 节点ID
        /// </summary>
        public string? uuid { get; set; }

        public VSSDevice? vssDevice { get; set; }
    }

    public enum VSSPLGMsgType
    {
        /// <summary>
        /// Init is 0, so a message whose msgType is never set reads as Init.
        /// </summary>
        Init = 0,
        Response = 1,
        NotifyEvent = 2,
    }

    public class VSSPLGSubscribeMessage
    {
        public string? EventType { get; set; }
        public string? PluginID { get; set; }
    }

    public class VSSPLGEventMessage
    {
        public VSSPLGEvent Event { get; set; }
    }

    public class VSSPLGEvent
    {
        public string? EventType { get; set; }
        public string? EventExtraInfo { get; set; }
        public int? EventDSTOffset_s { get; set; }
        public long? EventTimestamp_ms { get; set; }
        public int? EventUTCOffset_s { get; set; }
        public string? RelayPath { get; set; }
    }
}
