// Stand-in for the MMM.Readers document-reader SDK: mDL device engagement. Reads the engagement a placed
// phone shows (engagement.txt: the QR code text "mdoc:<base64url DeviceEngagement>", and "source=NFC"
// on a second line when it came over NFC) and decodes the ISO 18013-5 DeviceEngagement CBOR into the
// BLE and NFC retrieval options, with the BLE Ident derived from the device key as ISO 18013-5 sets out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MMM.Readers.Modules
{
    internal static class Engagement
    {
        public static eDV_mDLDeviceEngagement? FromText(string text, List<string> errors)
        {
            var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            var qr = lines.FirstOrDefault() ?? "";
            if (!qr.StartsWith("mdoc:", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("engagement.txt does not hold an mdoc: engagement");
                return null;
            }
            var base64 = qr.Substring(5).Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            var nfc = lines.Skip(1).Any(l => l.Replace(" ", "").Equals("source=NFC", StringComparison.OrdinalIgnoreCase));
            return new eDV_mDLDeviceEngagement
            {
                Source = nfc ? eDV_mDLDeviceEngagementType.NFC : eDV_mDLDeviceEngagementType.BARCODE,
                Engagement = Convert.FromBase64String(base64),
            };
        }

        public static eDV_mDLDeviceEngagementData Decode(byte[] engagement)
        {
            var data = new eDV_mDLDeviceEngagementData();
            data.BluetoothOptions.PeripheralServerModeUUID = data.BluetoothOptions.PeripheralServerModeAddress = data.BluetoothOptions.CentralClientModeUUID = data.BluetoothOptions.Ident = new byte[0];
            var root = (Dictionary<object, object>)new Cbor(engagement).Read();
            // Security = [cipher suite, EDeviceKeyBytes]; the BLE Ident is HKDF(EDeviceKeyBytes, "", "BLEIdent", 16).
            var security = (List<object>)root[1L];
            var deviceKeyBytes = (byte[])security[1];
            if (!root.TryGetValue(2L, out var methods))
            {
                return data;
            }
            foreach (List<object> method in (List<object>)methods)
            {
                var options = (Dictionary<object, object>)method[2];
                object Option(long key) => options.TryGetValue(key, out var value) ? value : null;
                if ((long)method[0] == 2)
                {
                    data.BluetoothOptions.Available = true;
                    data.BluetoothOptions.PeripheralServerModeSupported = Option(0) as bool? ?? false;
                    data.BluetoothOptions.CentralClientModeSupported = Option(1) as bool? ?? false;
                    data.BluetoothOptions.PeripheralServerModeUUID = Option(10) as byte[] ?? new byte[0];
                    data.BluetoothOptions.CentralClientModeUUID = Option(11) as byte[] ?? new byte[0];
                    data.BluetoothOptions.PeripheralServerModeAddress = Option(20) as byte[] ?? new byte[0];
                    data.BluetoothOptions.Ident = Hkdf(Cbor.Tagged24(deviceKeyBytes), Encoding.ASCII.GetBytes("BLEIdent"), 16);
                    data.BluetoothOptions.IdentLength = data.BluetoothOptions.Ident.Length;
                }
                else if ((long)method[0] == 1)
                {
                    data.NfcOptions.Available = true;
                    data.NfcOptions.MaximumCommandDataLength = (int)(Option(0) as long? ?? 0);
                    data.NfcOptions.MaximumResponseDataLength = (int)(Option(1) as long? ?? 0);
                }
            }
            return data;
        }

        /// <summary>HKDF-SHA256 (RFC 5869) with an empty salt.</summary>
        private static byte[] Hkdf(byte[] key, byte[] info, int length)
        {
            byte[] prk;
            using (var extract = new HMACSHA256(new byte[32]))
            {
                prk = extract.ComputeHash(key);
            }
            var output = new List<byte>();
            var block = new byte[0];
            using (var expand = new HMACSHA256(prk))
            {
                for (byte i = 1; output.Count < length; i++)
                {
                    block = expand.ComputeHash(block.Concat(info).Concat(new[] { i }).ToArray());
                    output.AddRange(block);
                }
            }
            return output.Take(length).ToArray();
        }

        /// <summary>A small CBOR (RFC 8949) reader: integers, byte and text strings, arrays, maps, tags, simple values.</summary>
        private sealed class Cbor
        {
            private readonly BinaryReader reader;

            public Cbor(byte[] data)
            {
                reader = new BinaryReader(new MemoryStream(data));
            }

            public static byte[] Tagged24(byte[] content)
            {
                // #6.24(bstr .cbor EDeviceKey): tag 24 then the byte string holding the key.
                var header = content.Length < 24 ? new[] { (byte)(0x40 + content.Length) }
                    : content.Length < 256 ? new byte[] { 0x58, (byte)content.Length }
                    : new byte[] { 0x59, (byte)(content.Length >> 8), (byte)content.Length };
                return new byte[] { 0xD8, 0x18 }.Concat(header).Concat(content).ToArray();
            }

            public object Read()
            {
                var initial = reader.ReadByte();
                var major = initial >> 5;
                var argument = Argument(initial & 0x1F);
                switch (major)
                {
                    case 0: return (long)argument;
                    case 1: return -1 - (long)argument;
                    case 2: return reader.ReadBytes((int)argument);
                    case 3: return Encoding.UTF8.GetString(reader.ReadBytes((int)argument));
                    case 4: return Enumerable.Range(0, (int)argument).Select(_ => Read()).ToList();
                    case 5:
                        var map = new Dictionary<object, object>();
                        for (ulong i = 0; i < argument; i++) map[Read()] = Read();
                        return map;
                    case 6: return Read();
                    default: return (initial & 0x1F) == 20 ? false : (initial & 0x1F) == 21 ? (object)true : null;
                }
            }

            private ulong Argument(int info)
            {
                if (info < 24) return (ulong)info;
                var length = info == 24 ? 1 : info == 25 ? 2 : info == 26 ? 4 : info == 27 ? 8 : throw new FormatException("Indefinite CBOR lengths are not used in a DeviceEngagement");
                ulong value = 0;
                foreach (var b in reader.ReadBytes(length)) value = (value << 8) | b;
                return value;
            }
        }
    }
}
