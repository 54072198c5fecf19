// Stand-in for the MMM.Readers document-reader SDK: the reader device and its glass. The folder named by
// MMM_READER_DIR is the connected reader: its reader.txt holds SerialNumber, PartNumber and MdlFirmware
// (no folder or no reader.txt: no reader). Its document/ subfolder is the glass: the files there are
// the document placed on it (images, MRZ codeline, AAMVA barcode text, eDL and mDL data); the README's
// MMM.Readers section lists the file names and formats.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MMM.Readers.FullPage;

namespace MMM.Readers
{
    internal sealed class ReaderDevice
    {
        public string SerialNumber;
        public string PartNumber;
        public string MdlFirmware;
    }

    internal sealed class Document
    {
        public readonly List<KeyValuePair<DataType, object>> PageItems = new List<KeyValuePair<DataType, object>>();
        public readonly List<KeyValuePair<DataType, object>> MdlItems = new List<KeyValuePair<DataType, object>>();
        public readonly List<string> Errors = new List<string>();
        public eDV_mDLDeviceEngagement? Engagement;
        public byte[] IssuerKeyId;

        public bool IsEmpty => PageItems.Count == 0 && MdlItems.Count == 0 && !Engagement.HasValue;

        public bool TryGet(DataType type, out object data)
        {
            foreach (var item in PageItems.Concat(MdlItems).Where(i => i.Key == type))
            {
                data = item.Value;
                return true;
            }
            data = Engagement.HasValue && type == DataType.MDL_DEVICE_ENGAGEMENT_DATA ? (object)Engagement.Value : null;
            return data != null;
        }
    }

    internal static class Glass
    {
        public const string ReaderDirVariable = "MMM_READER_DIR";
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };
        private static readonly (string Name, DataType Type)[] Images =
        {
            ("visible", DataType.VisImageFront), ("visible_rear", DataType.VisImageRear),
            ("ir", DataType.IrImageFront), ("ir_rear", DataType.IrImageRear),
            ("uv", DataType.UvImageFront), ("uv_rear", DataType.UvImageRear),
            ("photo", DataType.PhotoImage),
        };

        public static string ReaderDir => Environment.GetEnvironmentVariable(ReaderDirVariable);

        public static string DocumentDir => ReaderDir == null ? null : Path.Combine(ReaderDir, "document");

        public static ReaderDevice FindReader()
        {
            var dir = ReaderDir;
            var file = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "reader.txt");
            if (file == null || !File.Exists(file))
            {
                return null;
            }
            var values = TextFields.ReadPairs(File.ReadAllText(file)).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            values.TryGetValue("SerialNumber", out var serial);
            values.TryGetValue("PartNumber", out var part);
            values.TryGetValue("MdlFirmware", out var firmware);
            return string.IsNullOrEmpty(serial) ? null : new ReaderDevice { SerialNumber = serial, PartNumber = part, MdlFirmware = firmware };
        }

        /// <summary>Names, sizes and times of the files on the glass; empty when nothing is placed.</summary>
        public static string Signature()
        {
            var dir = DocumentDir;
            if (dir == null || !Directory.Exists(dir))
            {
                return "";
            }
            return string.Join("|", new DirectoryInfo(dir).GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal)
                .Select(f => f.Name + ":" + f.Length + ":" + f.LastWriteTimeUtc.Ticks));
        }

        public static Document Read()
        {
            var document = new Document();
            var dir = DocumentDir;
            if (dir == null || !Directory.Exists(dir))
            {
                return document;
            }
            string File(string name) => Path.Combine(dir, name);
            byte[] ReadFile(string name)
            {
                var path = File(name);
                if (System.IO.File.Exists(path)) return System.IO.File.ReadAllBytes(path);
                document.Errors.Add("File not found: " + name);
                return null;
            }
            string Text(string name) => System.IO.File.Exists(File(name)) ? System.IO.File.ReadAllText(File(name)) : null;
            void Add(List<KeyValuePair<DataType, object>> items, DataType type, string name, Func<object> load)
            {
                try
                {
                    items.Add(new KeyValuePair<DataType, object>(type, load()));
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is OverflowException)
                {
                    document.Errors.Add("Cannot read " + name + ": " + ex.Message);
                }
            }

            foreach (var image in Images)
            {
                var path = FindImage(dir, image.Name);
                if (path == null) continue;
                try
                {
                    var bitmap = new Bitmap(new MemoryStream(System.IO.File.ReadAllBytes(path)));
                    _ = bitmap.Size; // Mono makes a Bitmap of any bytes; a file that is not an image fails only here
                    document.PageItems.Add(new KeyValuePair<DataType, object>(image.Type, InColour(bitmap)));
                }
                catch (ArgumentException)
                {
                    document.Errors.Add("Not an image: " + Path.GetFileName(path));
                }
            }

            var codeline = Text("codeline.txt");
            if (codeline != null) Add(document.PageItems, DataType.StructCodeline, "codeline.txt", () => Mrz.Parse(codeline));
            var aamva = Text("aamva.txt");
            if (aamva != null) Add(document.PageItems, DataType.AAMVADataStruct, "aamva.txt", () => Aamva.Parse(aamva));
            var dg1 = Text("edl_dg1.txt");
            if (dg1 != null) Add(document.PageItems, DataType.DocumentDataGroup1Data, "edl_dg1.txt", () => TextFields.Load<EDLDataGroup1Data>(dg1, ReadFile, out _));
            var face = FindImage(dir, "edl_face");
            if (face != null) document.PageItems.Add(new KeyValuePair<DataType, object>(DataType.DOCUMENT_FACE_JPEG, ReadFile(Path.GetFileName(face))));

            var engagement = Text("engagement.txt");
            if (engagement != null)
            {
                try
                {
                    document.Engagement = Modules.Engagement.FromText(engagement, document.Errors);
                }
                catch (FormatException ex)
                {
                    document.Errors.Add("Cannot read engagement.txt: " + ex.Message);
                }
            }
            var mdl = Text("mdl.txt");
            if (mdl != null)
            {
                HashSet<string> given = null;
                Add(document.MdlItems, DataType.MDL_DATA, "mdl.txt", () => TextFields.Load<eDV_mDLData>(mdl, ReadFile, out given));
                if (given != null) Add(document.MdlItems, DataType.MDL_AUTH_STATUS, "mdl_status.txt", () => Status((eDV_mDLData)document.MdlItems[0].Value, given, Text("mdl_status.txt"), ReadFile));
            }
            var results = Text("mdl_results.txt");
            if (results != null) Add(document.MdlItems, DataType.MDL_REQ_RESULTS, "mdl_results.txt", () => TextFields.Load<eDV_mDLDocRequestResults>(results, ReadFile, out _));
            if (System.IO.File.Exists(File("mdl_custom.txt"))) document.MdlItems.Add(new KeyValuePair<DataType, object>(DataType.CUSTOM_MDL_DATA, ReadFile("mdl_custom.txt")));
            if (System.IO.File.Exists(File("mdl_dsc.cer"))) document.IssuerKeyId = KeyId(ReadFile("mdl_dsc.cer"), "2.5.29.35", document.Errors);
            if (document.Engagement == null && document.MdlItems.Count > 0)
            {
                document.Errors.Add("mDL data without device engagement (engagement.txt)");
            }
            return document;
        }

        // Each data element the mDL returned is reported as read; mdl_status.txt adds the checks'
        // results and any element status it names.
        private static eDV_mDLDataStatus Status(eDV_mDLData data, HashSet<string> given, string statusText, Func<string, byte[]> readFile)
        {
            object status = TextFields.Blank(typeof(eDV_mDLDataStatus));
            foreach (var field in typeof(eDV_mDLDataStatus).GetFields().Where(f => f.FieldType == typeof(eDV_mDLElementStatus)))
            {
                var element = field.Name.Substring(0, field.Name.Length - "Status".Length);
                field.SetValue(status, given.Contains(element) ? eDV_mDLElementStatus.STATUS_OK : eDV_mDLElementStatus.STATUS_NOT_PERFORMED);
            }
            var templates = (data.BiometricTemplates ?? new eDV_mDLBiometricTemplate[0])
                .Select(t => new eDV_mDLBiometricTemplateStatus { Type = t.Type, Status = eDV_mDLElementStatus.STATUS_OK }).ToArray();
            typeof(eDV_mDLDataStatus).GetField("BiometricTemplatesStatus").SetValue(status, templates);
            return statusText == null ? (eDV_mDLDataStatus)status : (eDV_mDLDataStatus)TextFields.Apply(status, statusText, readFile, out _);
        }

        /// <summary>The key identifier of a certificate's extension (authority or subject key identifier).</summary>
        public static byte[] KeyId(byte[] certificate, string oid, List<string> errors)
        {
            if (certificate == null) return null;
            try
            {
                var extension = new X509Certificate2(certificate).Extensions.Cast<X509Extension>().FirstOrDefault(e => e.Oid.Value == oid);
                if (extension == null) return null;
                var raw = extension.RawData;
                // SubjectKeyIdentifier is an OCTET STRING; AuthorityKeyIdentifier holds it as [0] inside a SEQUENCE.
                var start = oid == "2.5.29.35" ? 4 : 2;
                return raw.Skip(start).Take(raw[start - 1]).ToArray();
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException || ex is IndexOutOfRangeException)
            {
                errors?.Add("Not a certificate: " + ex.Message);
                return null;
            }
        }

        public static string FindCertificate(string directory, byte[] keyId)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return null;
            return Directory.GetFiles(directory).FirstOrDefault(f => KeyId(System.IO.File.ReadAllBytes(f), "2.5.29.14", null)?.SequenceEqual(keyId) == true);
        }

        private static string FindImage(string dir, string name)
        {
            return Directory.GetFiles(dir).FirstOrDefault(f =>
                string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase) &&
                ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
        }

        /// <summary>
        /// An indexed image whose palette is not a grey ramp (entry i grey level i) as 24-bit colour, as
        /// the reader hands colour images; grey images stay 8 bpp.
        /// </summary>
        private static Bitmap InColour(Bitmap bitmap)
        {
            if ((bitmap.PixelFormat & PixelFormat.Indexed) == 0 || bitmap.Palette.Entries.Select((c, i) => c.R == i && c.G == i && c.B == i).All(grey => grey))
            {
                return bitmap;
            }
            var colour = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format24bppRgb);
            colour.SetResolution(bitmap.HorizontalResolution, bitmap.VerticalResolution);
            using (var graphics = Graphics.FromImage(colour))
            {
                graphics.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            }
            bitmap.Dispose();
            return colour;
        }

        public static char[] Fixed(string value, int length)
        {
            var chars = new char[Math.Max(length, value?.Length ?? 0)];
            value?.CopyTo(0, chars, 0, value.Length);
            return chars;
        }

        public static ReaderSettings DefaultSettings()
        {
            var settings = new ReaderSettings();
            settings.puDataToSend.imageFormat = ImageFormats.UncompressedBitmap;
            settings.puPluginDir = "";
            var parser = settings.puParserSettings.pumDLSettings;
            parser.mDLCertsDir = new char[260];
            parser.mDLCSC_CRLMode = parser.mDLDSC_CRLMode = parser.mDLExternalCSCMode = EXTERNAL_CERT_MODE.EXTERNAL_CERT_MODE_FILE_STORE;
            settings.puParserSettings.pumDLSettings = parser;
            object mdl = settings.puRFIDSettings.puMDLSettings;
            foreach (var field in typeof(mDLSettings).GetFields().Where(f => f.FieldType == typeof(eDV_mDLRequestOption)))
            {
                field.SetValue(mdl, eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData);
            }
            var m = (mDLSettings)mdl;
            m.puAgeOverNNValue1 = m.puAgeOverNNValue2 = -1;
            m.puDataRequestTimeout = 15000;
            m.puBarcodeEngagementEnabled = m.puNFCEngagementEnabled = m.puBLERetrievalEnabled = m.puNFCRetrievalEnabled = true;
            m.puRequestBiometricTemplates = new mDLBiometricTemplateRequest[8];
            settings.puRFIDSettings.puMDLSettings = m;
            return settings;
        }

        /// <summary>A copy that shares no arrays with the original, as the SDK hands out its own.</summary>
        public static ReaderSettings Copy(ReaderSettings settings)
        {
            var copy = settings;
            copy.puParserSettings.pumDLSettings.mDLCertsDir = (char[])settings.puParserSettings.pumDLSettings.mDLCertsDir?.Clone();
            copy.puRFIDSettings.puMDLSettings.puRequestBiometricTemplates = (mDLBiometricTemplateRequest[])settings.puRFIDSettings.puMDLSettings.puRequestBiometricTemplates?.Clone();
            return copy;
        }
    }
}
