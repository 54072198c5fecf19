// Stand-in for the MMM.Readers document-reader SDK: the module classes its callers reach by full name
// (hardware configuration, root ini folder, mDL engagement decoding, image conversion).
using System;
using System.IO;

namespace MMM.Readers.Modules
{
    public static class Reader
    {
        /// <summary>Part number and mDL firmware of the connected reader, from its reader.txt.</summary>
        public static HardwareConfig GetHardwareConfig(bool refresh)
        {
            var device = Glass.FindReader();
            return new HardwareConfig
            {
                puLCBPartNum = Glass.Fixed(device?.PartNumber, 32),
                puMdlFirmware = Glass.Fixed(device?.MdlFirmware, 32),
            };
        }

        public static ErrorCode SetRootIniFile(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return ErrorCode.ErrorSdkFailure;
            }
            FullPage.Reader.SetPluginDirectory(directory);
            return ErrorCode.NoError;
        }
    }

    public static class Parser
    {
        /// <summary>Decodes the ISO 18013-5 DeviceEngagement the reader received into its retrieval options.</summary>
        public static ErrorCode DecodeMDLEngagementData(ref eDV_mDLDeviceEngagement engagement, ref eDV_mDLDeviceEngagementData engagementData)
        {
            try
            {
                engagementData = Engagement.Decode(engagement.Engagement);
                return ErrorCode.NoError;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                return ErrorCode.ErrorSdkFailure;
            }
        }
    }

    public static class Imaging
    {
        /// <summary>JPEG 2000 decoding is not available here: the conversion fails and leaves no output.</summary>
        public static ErrorCode ConvertFormat(ImageFormats format, byte[] input, out byte[] output)
        {
            output = null;
            FullPage.Reader.RaiseError(ErrorCode.ErrorSdkFailure, "Image conversion from " + format + " is not supported");
            return ErrorCode.ErrorSdkFailure;
        }
    }
}
