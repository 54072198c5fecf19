/*
 * Returns updated UserSettings values built with with-expressions instead of changing the input.
 * Whichever setter is called, the result keeps FraudFeedbackEnabled false whenever
 * OcrVisualEnabled is false.
 */
using System;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Applies OCR + fraud setting changes without promoting fraud upload while master OCR is off.
/// </summary>
public static class OcrFraudSettingMutations
{
    public static UserSettings SetOcrVisualEnabled(UserSettings current, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(current);
        if (enabled)
        {
            return current with { OcrVisualEnabled = true };
        }

        return current with
        {
            OcrVisualEnabled = false,
            FraudFeedbackEnabled = false,
        };
    }

    public static UserSettings SetFraudFeedbackEnabled(UserSettings current, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(current);
        // Turning fraud feedback on while OCR is off still yields false. For example,
        // OcrVisualEnabled false with enabled true gives FraudFeedbackEnabled false.
        if (!current.OcrVisualEnabled)
        {
            return current with { FraudFeedbackEnabled = false };
        }

        return current with { FraudFeedbackEnabled = enabled };
    }
}
