/*
 * Decodes the M500's raw status words into a snapshot: the cover, card and eject flags come from
 * sensor bits, the jam flag comes from one scan-state bit, and all three raw words are kept
 * alongside.
 */
using System;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

public static class M500StatusInterpreter
{
    public const ushort SensorFirstMask = 0x0001;
    public const ushort SensorMiddleMask = 0x0002;
    public const ushort SensorEndMask = 0x0004;
    public const ushort SensorCoverMask = 0x0008;
    public const ushort SensorEjectMask = 0x0010;

    /// <summary>
    /// Any of the three card-position bits (0x0007) counts as card present; for example, wSensors
    /// 0x000A sets the middle and cover bits, giving cardPresent and coverOpen true and eject
    /// false.
    /// </summary>
    public const ushort CardSensorsMask = SensorFirstMask | SensorMiddleMask | SensorEndMask;
    public const ushort ScanStateJamMask = 0x1000;

    public static M500StatusSnapshot Interpret(ushort wRunState, ushort wScanState, ushort wSensors, DateTime capturedAtUtc)
    {
        bool coverOpen = (wSensors & SensorCoverMask) != 0;
        bool cardPresent = (wSensors & CardSensorsMask) != 0;
        bool jammed = (wScanState & ScanStateJamMask) != 0;
        bool eject = (wSensors & SensorEjectMask) != 0;

        return new M500StatusSnapshot(
            capturedAtUtc,
            coverOpen,
            cardPresent,
            jammed,
            eject,
            wRunState,
            wScanState,
            wSensors);
    }
}
