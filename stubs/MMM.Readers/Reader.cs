// Stand-in for the MMM.Readers document-reader SDK: the full-page reader API (MMM.Readers.FullPage.Reader)
// and its callback delegates. The reader is a folder named by MMM_READER_DIR (see Glass.cs); a document
// placed on its glass is delivered through the callbacks on the reader's own thread, in the SDK's
// order: document present, data items, document removed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MMM.Readers.Modules.RF;

namespace MMM.Readers.FullPage
{
    public delegate void DataDelegate(DataType dataType, object data);

    public delegate void EventDelegate(EventCode eventCode);

    public delegate void ErrorDelegate(ErrorCode errorCode, string errorMessage);

    public delegate bool CertificateDelegate(byte[] certIdentifier, CertType certType, out byte[] certBuffer);

    public static class Reader
    {
        private static readonly object sync = new object();
        private static DataDelegate dataCallback;
        private static EventDelegate eventCallback;
        private static ErrorDelegate errorCallback;
        private static CertificateDelegate certificateCallback;
        private static volatile object running;
        private static ReaderSettings settings = Glass.DefaultSettings();
        private static readonly HashSet<string> disabledPlugins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static string customRequest;
        private static Document lastDocument;
        private static string deliveredSignature;
        private static string logFile;

        public static ErrorCode GetConnectedScanners(ref string[] scanners)
        {
            var device = Glass.FindReader();
            scanners = new[] { device == null ? "" : device.SerialNumber };
            return ErrorCode.NoError;
        }

        public static ErrorCode SelectScanner(string serialNumber)
        {
            var device = Glass.FindReader();
            return device != null && device.SerialNumber == serialNumber ? ErrorCode.NoError : ErrorCode.InvalidDevice;
        }

        public static ErrorCode EnableLogging(bool enable, int logLevel, int logMask, string fileName)
        {
            logFile = enable ? fileName : null;
            Log("logging enabled, level " + logLevel);
            return ErrorCode.NoError;
        }

        public static ErrorCode Initialise(DataDelegate dataCallback, EventDelegate eventCallback, ErrorDelegate errorCallback, CertificateDelegate certificateCallback, bool useHighLevel, bool setErrorMessageCallback)
        {
            Shutdown();
            Reader.dataCallback = dataCallback;
            Reader.eventCallback = eventCallback;
            Reader.errorCallback = errorCallback;
            Reader.certificateCallback = certificateCallback;
            if (Glass.FindReader() == null)
            {
                RaiseError(ErrorCode.InvalidDevice, "No document reader connected (" + Glass.ReaderDirVariable + ")");
                return ErrorCode.InvalidDevice;
            }

            deliveredSignature = null;
            var session = new object();
            running = session;
            new Thread(() => Run(session)) { IsBackground = true, Name = "MMM.Readers" }.Start();
            return ErrorCode.NoError;
        }

        public static void Shutdown()
        {
            running = null;
        }

        public static ErrorCode GetSettings(
#if GETSETTINGS_BYREF
            ref
#else
            out
#endif
            ReaderSettings readerSettings)
        {
            lock (sync)
            {
                readerSettings = Glass.Copy(settings);
            }
            return ErrorCode.NoError;
        }

        /// <summary>Refused with Initialise's error for a missing reader while no reader is initialised.</summary>
        public static ErrorCode UpdateSettings(ReaderSettings readerSettings)
        {
            if (running == null)
            {
                return ErrorCode.InvalidDevice;
            }
            lock (sync)
            {
                settings = Glass.Copy(readerSettings);
            }
            Log("settings updated, send=0x" + readerSettings.puDataToSend.send.ToString("X"));
            return ErrorCode.NoError;
        }

        public static ErrorCode EnablePlugin(string pluginName, bool enable)
        {
            if (string.IsNullOrEmpty(pluginName))
            {
                return ErrorCode.ErrorSdkFailure;
            }
            lock (sync)
            {
                if (enable) disabledPlugins.Remove(pluginName);
                else disabledPlugins.Add(pluginName);
            }
            return ErrorCode.NoError;
        }

        public static ErrorCode SetCustomMobileDriversLicenseRequest(string request, int length)
        {
            if (length < 0 || (request == null ? length != 0 : length > request.Length))
            {
                return ErrorCode.ErrorSdkFailure;
            }
            customRequest = length == 0 ? null : request.Substring(0, length);
            return ErrorCode.NoError;
        }

        public static ErrorCode SignalEventEx(bool reset, SoundSettings soundSettings, LedSettings ledSettings, Signal signal)
        {
            Log("signal " + signal);
            return ErrorCode.NoError;
        }

        /// <summary>Reads the document now on the glass and delivers it through the callbacks.</summary>
        public static ErrorCode ReadDocument()
        {
            if (Glass.FindReader() == null)
            {
                RaiseError(ErrorCode.InvalidDevice, "No document reader connected");
                return ErrorCode.InvalidDevice;
            }
            deliveredSignature = Glass.Signature();
            var document = Glass.Read();
            if (document.IsEmpty)
            {
                RaiseError(ErrorCode.ErrorSdkFailure, "No document on the reader (" + Glass.DocumentDir + ")");
                return ErrorCode.ErrorSdkFailure;
            }
            Deliver(document);
            return ErrorCode.NoError;
        }

        public static ErrorCode GetData(DataType dataType, ref object data)
        {
            var document = lastDocument;
            if (document != null && document.TryGet(dataType, out data))
            {
                return ErrorCode.NoError;
            }
            RaiseError(ErrorCode.ErrorSdkFailure, "No " + dataType + " data in the last document");
            return ErrorCode.ErrorSdkFailure;
        }

        internal static void SetPluginDirectory(string directory)
        {
            lock (sync)
            {
                settings.puPluginDir = directory;
            }
        }

        /// <summary>The reader's thread; it ends when Shutdown or a new Initialise replaces its session.</summary>
        private static void Run(object session)
        {
            RaiseEvent(EventCode.Connected);
            RaiseEvent(EventCode.SettingsInitialised);
            RaiseEvent(EventCode.WAIT_FOR_DOC_PRESENT);
            string previous = null;
            while (running == session)
            {
                // A placed document is delivered once its files have stopped changing for one poll.
                var signature = Glass.Signature();
                if (signature == previous && signature != deliveredSignature)
                {
                    deliveredSignature = signature;
                    if (signature.Length > 0)
                    {
                        Deliver(Glass.Read());
                    }
                }
                previous = signature;
                Thread.Sleep(250);
            }
        }

        private static void Deliver(Document document)
        {
            ReaderSettings current;
            lock (sync)
            {
                current = Glass.Copy(settings);
            }
            lastDocument = document;
            RaiseEvent(EventCode.WAIT_FOR_DOC_PRESENT);
            RaiseEvent(EventCode.DOC_PRESENT);
            foreach (var error in document.Errors)
            {
                RaiseError(ErrorCode.ErrorSdkFailure, error);
            }
            foreach (var item in document.PageItems)
            {
                if (item.Key == DataType.AAMVADataStruct && disabledPlugins.Contains("PDF417"))
                {
                    continue;
                }
                RaiseData(item.Key, item.Value);
            }

            var mdl = current.puRFIDSettings.puMDLSettings;
            if (document.Engagement.HasValue && (document.Engagement.Value.Source == eDV_mDLDeviceEngagementType.BARCODE ? mdl.puBarcodeEngagementEnabled : mdl.puNFCEngagementEnabled))
            {
                RaiseEvent(document.Engagement.Value.Source == eDV_mDLDeviceEngagementType.BARCODE ? EventCode.MDL_QRCODE_DISPLAY : EventCode.MDL_NFC_ENGAGEMENT_ATTEMPT);
                RaiseData(DataType.MDL_DEVICE_ENGAGEMENT_DATA, document.Engagement.Value);
                RaiseEvent(EventCode.DOC_PRESENT_REMOVED);
                RequestIssuerCertificate(document, current.puParserSettings.pumDLSettings);
                foreach (var item in document.MdlItems)
                {
                    if (item.Key != DataType.CUSTOM_MDL_DATA || customRequest != null)
                    {
                        RaiseData(item.Key, item.Value);
                    }
                }
            }
            RaiseEvent(EventCode.DOC_REMOVED);
        }

        // The mDL's issuer certificate is looked up in the certificate folder; when it is not there and
        // the external mode is the callback, the caller is asked for it.
        private static void RequestIssuerCertificate(Document document, ParsermDLSettings parser)
        {
            if (document.IssuerKeyId == null || !parser.mDLValidateDocSignerCert || parser.mDLExternalCSCMode != EXTERNAL_CERT_MODE.EXTERNAL_CERT_MODE_CALLBACK)
            {
                return;
            }
            var certsDir = new string(parser.mDLCertsDir ?? new char[0]).TrimEnd('\0');
            if (Glass.FindCertificate(certsDir, document.IssuerKeyId) != null || certificateCallback == null)
            {
                return;
            }
            var supplied = certificateCallback(document.IssuerKeyId, CertType.CSC, out var buffer) && buffer != null;
            Log("issuer certificate " + (supplied ? buffer.Length + " bytes supplied" : "not supplied"));
        }

        internal static void RaiseError(ErrorCode code, string message)
        {
            Log(code + ": " + message);
            errorCallback?.Invoke(code, message);
        }

        private static void RaiseEvent(EventCode code)
        {
            Log("event " + code);
            eventCallback?.Invoke(code);
        }

        private static void RaiseData(DataType type, object data)
        {
            Log("data " + type);
            dataCallback?.Invoke(type, data);
        }

        private static void Log(string line)
        {
            var file = logFile;
            if (file == null) return;
            try
            {
                File.AppendAllText(file, DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }
}
