/*
 * Picks one jurisdiction code from a set of signals by sorting them on source, then on confidence
 * from high to low, and taking the first; every other signal is then compared with that winner's
 * code.
 */
using System;
using System.Linq;

namespace QuaroTro.Bridge.Edge.Core.Jurisdiction
{
    // Enforces SRS R3.5 precedence: barcode > OCR > prior session > default.
    // Within each source tier, highest confidence wins.
    // Conflict is flagged when any evidence disagrees with the winning code (case-insensitive).
    public sealed class JurisdictionResolver : IJurisdictionResolver
    {
        private const string DefaultCode = "UNKNOWN";

        public JurisdictionResult Resolve(JurisdictionSignal[] signals)
        {
            // With no signals the result is the "UNKNOWN" code from the Default source, with
            // confidence 0 and no conflict.
            if (signals.Length == 0)
            {
                return new JurisdictionResult(DefaultCode, JurisdictionSource.Default, 0f, false);
            }

            // Source order is the ascending numeric order of the JurisdictionSource values. Within
            // one source, OCR signals "CA" at 0.6 and "NV" at 0.9 give "NV" with a conflict, while
            // "CA" and "ca" give no conflict.
            var sorted = signals
                .OrderBy(s => s.Source)
                .ThenByDescending(s => s.Confidence)
                .ToArray();

            var winner = sorted[0];
            var hasConflict = DetectConflict(sorted, winner);

            return new JurisdictionResult(winner.Code, winner.Source, winner.Confidence, hasConflict);
        }

        private static bool DetectConflict(JurisdictionSignal[] sorted, JurisdictionSignal winner)
        {
            for (var i = 1; i < sorted.Length; i++)
            {
                if (!string.Equals(sorted[i].Code, winner.Code, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }

    public sealed record JurisdictionResult(
        string Code,
        JurisdictionSource Source,
        float Confidence,
        bool HasConflict);

    public sealed record JurisdictionSignal(
        string Code,
        JurisdictionSource Source,
        float Confidence);
}
