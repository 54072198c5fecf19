// Stand-in for the MMM.Readers document-reader SDK: the module classes its callers reach by full name
// (hardware configuration, root ini folder, mDL engagement decoding, JPEG 2000 conversion handed on
// to the OpenJpeg.NET decoder of the PdfPig.Filters.Jpx.OpenJpeg package).
using System;
using System.Drawing;
using System.Drawing.Imaging;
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
        /// <summary>Converts a JPEG 2000 image (JP2 file or bare codestream) to JPEG, decoded by OpenJpeg.NET.</summary>
        public static ErrorCode ConvertFormat(ImageFormats format, byte[] input, out byte[] output)
        {
            output = null;
            try
            {
                var codestream = input.Length > 1 && input[0] == 0xFF && input[1] == 0x4F;
                var info = new OpenJpeg.CompressionInfo(true, codestream ? OpenJpeg.CodecFormat.Jpeg2K : OpenJpeg.CodecFormat.Jpeg2P);
                OpenJpeg.JPXImage image = null;
                var bitmap = new MemoryStream();
                if (format != ImageFormats.EDV_IMGFMT_JP2 || !info.SetupDecoder(info.OpenCIO(new MemoryStream(input), true), new OpenJpeg.DecompressionParameters())
                    || !info.ReadHeader(out image) || !info.Decode(image) || !info.EndDecompress() || !image.ConvertToBMP(bitmap, info))
                {
                    throw new FormatException("not a JPEG 2000 image");
                }
                using (var decoded = new Bitmap(new MemoryStream(bitmap.ToArray())))
                using (var jpeg = new MemoryStream())
                {
                    decoded.Save(jpeg, ImageFormat.Jpeg);
                    output = jpeg.ToArray();
                }
                return ErrorCode.NoError;
            }
            catch (Exception ex)
            {
                FullPage.Reader.RaiseError(ErrorCode.ErrorSdkFailure, "Image conversion from " + format + " failed: " + ex.Message);
                return ErrorCode.ErrorSdkFailure;
            }
        }
    }
}
