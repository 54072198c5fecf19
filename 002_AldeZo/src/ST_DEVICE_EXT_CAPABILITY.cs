/*
 * Unpacks a native 32-bit capability word: Duplex is bit 0, DuplexOutputStyle bit 1,
 * DuplexOutputCap the two bits 2–3, and MultiPage bit 4.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ST_DEVICE_EXT_CAPABILITY
{
    public uint raw;

    public uint Duplex { get { return raw & 0x1; } }
    public uint DuplexOutputStyle { get { return (raw >> 1) & 0x1; } }
    public uint DuplexOutputCap { get { return (raw >> 2) & 0x3; } }
    public uint MultiPage { get { return (raw >> 4) & 0x1; } }
};
