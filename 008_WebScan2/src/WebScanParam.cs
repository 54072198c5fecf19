/*
 * Declares JSON-shaped data classes for command messages and for scan and device results, all
 * nested in one holder class. The command envelopes share type and func strings and differ only in
 * the shape of data: a free-form property dictionary, an error code with one message or an array
 * of messages, a notify code, or an event code. The remaining classes carry saved-file callbacks,
 * synchronous scan results, device lists and per-device capabilities, and their property names
 * serve directly as the JSON keys.
 */
using System.Collections.Generic;

namespace WebScan2
{
    /// <summary>
    /// The class is internal, so its nested public types are reachable only inside this assembly.
    /// </summary>
    internal class WebScanParam
    {
        /// <summary>
        /// OptOut makes Newtonsoft.Json include every public member unless it is marked JsonIgnore.
        /// </summary>
        [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptOut)]
        public class GeneralCmd_Receive
        {
            public string type { get; set; }
            public string func { get; set; }
            public DataObject data { get; set; }
        }

        public class DataObject
        {
            /// <summary>
            /// This dictionary is filled only from a member named Properties inside data; other
            /// keys in data are not collected, so it stays null when that member is absent.
            /// </summary>
            public Dictionary<string, object> Properties { get; set; }
        }
        public class GeneralCmd_DataString
        {
            public string type { get; set; }
            public string func { get; set; }
            public DataObject_String data { get; set; }
        }

        public class GeneralCmd_DataArray
        {
            public string type { get; set; }
            public string func { get; set; }
            public DataObject_Array data { get; set; }
        }
        public class GeneralCmd_Notify
        {
            public string type { get; set; }
            public string func { get; set; }
            public NotifyObject data { get; set; }
        }
        public class GeneralCmd_Event
        {
            public string type { get; set; }
            public string func { get; set; }
            public EventObject data { get; set; }
        }
        public class DataObject_String
        {
            /// <summary>
            /// This shape matches ReturnErrCode, so either class reads or writes the same JSON.
            /// </summary>
            public int err_code { get; set; }
            public string message { get; set; }
        }
        public class DataObject_Array
        {
            public int err_code { get; set; }
            public string[] message { get; set; }
        }
        public class NotifyObject
        {
            public int notify_code { get; set; }
            public string message { get; set; }
        }
        public class EventObject
        {
            public int event_code { get; set; }
            public string message { get; set; }
        }
        public class ReturnErrCode
        {
            public int err_code { get; set; }
            public string message { get; set; }
        }
        public class ReturnNotifyCode
        {
            public int notify_code { get; set; }
            public string message { get; set; }
        }

        public class ReturnEventCode
        {
            public int event_code { get; set; }
            public string message { get; set; }
        }

        public class CallbackFileSavedLib
        {
            public string name { get; set; }
            public string base64 { get; set; }
            /// <summary>
            /// Only the Lib variant carries recognizefile and the keeprecognizefile flag; the Web
            /// variant has a recognizedata string instead.
            /// </summary>
            public string recognizefile { get; set; }
            public bool keeprecognizefile { get; set; }
        }
        public class CallbackFileSavedWeb
        {
            public string name { get; set; }
            public string base64 { get; set; }
            public string recognizedata { get; set; }
        }

        //function SynchronizeScan
        public class SynchronizeScanResult
        {
            public string[] szScanImageList { get; set; }
            public string[] szOCRResultList { get; set; }
            public string szExceptionRet { get; set; }
            public string szEventRet { get; set; }
        }

        public class GetDeviceListResult
        {
            public string[] szDevicesList { get; set; }
            public string[] szSerialList { get; set; }
        }
        public class GetDeviceCapability
        {
            public string devicename { get; set; }
            public int source { get; set; }
            public bool duplex { get; set; }
            public bool jpegtransfer { get; set; }
            public int dpi { get; set; }
            public int max_papersize_x { get; set; }
            public int max_papersize_y { get; set; }
            public bool longpaper { get; set; }
        }
    }
}
