/*
 * Checks a bound BelmezaOptions instance against fixed ranges and collects every violation instead
 * of stopping at the first, so one validation failure reports all bad keys together. Validate runs
 * the device, capture-type, timing and fault checks itself, then hands the same failures list to
 * ValidateCropOptions for the document-crop geometry checks. Each message names the full
 * Scanner:Belmeza key and, for numeric settings, the offending value. Success is returned only
 * when the list stays empty.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
///     Rejects Belmeza option sets that are out of their supported ranges, failing fast at start-up.
/// </summary>
public sealed class BelmezaOptionsValidator : IValidateOptions<BelmezaOptions>
{
    // The Belmeza family has no UV lamp, so ir is the only supported extended capture type.
    private static readonly HashSet<string> AllowedExtTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "ir",
    };

    /// <summary>
    /// The name argument is never read, so every named instance of BelmezaOptions is held to the
    /// same rules.
    /// </summary>
    public ValidateOptionsResult Validate(string? name, BelmezaOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var failures = new List<string>();

        if (string.IsNullOrWhiteSpace(options.DeviceName))
        {
            failures.Add("Scanner:Belmeza:DeviceName must not be empty.");
        }

        // A blank ExtCaptureType is accepted. Otherwise each token that SplitTrimmed yields from
        // the comma-separated value is looked up. A value such as IR passes because the set
        // ignores case, and any token other than ir adds its own failure message.
        if (!string.IsNullOrWhiteSpace(options.ExtCaptureType))
        {
            foreach (var raw in options.ExtCaptureType.SplitTrimmed(','))
            {
                if (!AllowedExtTokens.Contains(raw))
                {
                    failures.Add($"Scanner:Belmeza:ExtCaptureType token '{raw}' is not supported. Belmeza is a VIS+IR family with no UV lamp.");
                }
            }
        }

        // The bounds are inclusive: this pattern lets both 1000 and 120000 through. The same holds
        // for the other range checks that follow.
        if (options.ScanTimeoutMs is < 1000 or > 120000)
        {
            failures.Add(
                $"Scanner:Belmeza:ScanTimeoutMs = {options.ScanTimeoutMs} is out of range. " +
                $"Allowed [1000, 120000].");
        }

        if (options.PaperPollIntervalMs is < 200 or > 5000)
        {
            failures.Add(
                $"Scanner:Belmeza:PaperPollIntervalMs = {options.PaperPollIntervalMs} is out of range. " +
                "Allowed [200, 5000].");
        }

        if (options.FlipEscalationMs is < 1000 or > 30000)
        {
            failures.Add(
                $"Scanner:Belmeza:FlipEscalationMs = {options.FlipEscalationMs} is out of range. " +
                "Allowed [1000, 30000].");
        }

        // There is only a lower bound here, so any larger fault count is accepted.
        if (options.MaxConsecutiveWorkerFaults < 1)
        {
            failures.Add(
                $"Scanner:Belmeza:MaxConsecutiveWorkerFaults = {options.MaxConsecutiveWorkerFaults} " +
                "must be at least 1.");
        }

        if (options.WorkerFaultCooldownSeconds is < 5 or > 3600)
        {
            failures.Add(
                $"Scanner:Belmeza:WorkerFaultCooldownSeconds = {options.WorkerFaultCooldownSeconds} " +
                "is out of range. Allowed [5, 3600].");
        }

        // The crop checks append to the same list, so geometry and timing failures are reported
        // together.
        ValidateCropOptions(options, failures);

        // Fail receives the whole list, so each collected message appears in the resulting
        // failure.
        return failures.Count == 0 ? ValidateOptionsResult.Success : ValidateOptionsResult.Fail(failures);
    }

    private static void ValidateCropOptions(BelmezaOptions options, List<string> failures)
    {
        // Without at least one ratio every frame is rejected for a geometric reason and the
        // operator gets no cropping at all.
        if (options.CropAspectRatios is not { Length: > 0 })
        {
            failures.Add(
                "Scanner:Belmeza:CropAspectRatios must list at least one long-side/short-side " +
                "ratio, otherwise no document can ever be recognised.");
        }
        else
        {
            foreach (var ratio in options.CropAspectRatios)
            {
                // Each out-of-range entry adds its own message. For example, a ratio of 0.63,
                // written as short side over long side, fails because it is below 1.0.
                if (ratio is < 1.0 or > 10.0)
                {
                    failures.Add(
                        $"Scanner:Belmeza:CropAspectRatios entry {ratio} is out of range. " +
                        "Ratios are long side over short side, so they are at least 1.0. Allowed [1.0, 10.0].");
                }
            }
        }

        if (options.CropAspectTolerance is < 0.01 or > 0.4)
        {
            failures.Add(
                $"Scanner:Belmeza:CropAspectTolerance = {options.CropAspectTolerance} is out of " +
                "range. Allowed [0.01, 0.40].");
        }

        // The defaults of 0.1 and 0.97 satisfy both their own ranges and the Max-greater-than-Min
        // check below.
        if (options.CropMinAreaFraction is < 0.01 or > 0.9)
        {
            failures.Add(
                $"Scanner:Belmeza:CropMinAreaFraction = {options.CropMinAreaFraction} is out of " +
                "range. Allowed [0.01, 0.90].");
        }

        if (options.CropMaxAreaFraction is < 0.5 or > 1.0)
        {
            failures.Add(
                $"Scanner:Belmeza:CropMaxAreaFraction = {options.CropMaxAreaFraction} is out of " +
                "range. Allowed [0.50, 1.00].");
        }

        // This cross-check runs even when either fraction has already failed its own range. For
        // example, Max 0.05 with Min 0.1 yields two messages.
        if (options.CropMaxAreaFraction <= options.CropMinAreaFraction)
        {
            failures.Add(
                $"Scanner:Belmeza:CropMaxAreaFraction ({options.CropMaxAreaFraction}) must be " +
                $"greater than CropMinAreaFraction ({options.CropMinAreaFraction}); otherwise " +
                "every candidate is rejected.");
        }

        if (options.CropMarginPercent is < 0 or > 10)
        {
            failures.Add(
                $"Scanner:Belmeza:CropMarginPercent = {options.CropMarginPercent} is out of " +
                "range. Allowed [0, 10].");
        }

        if (options.CropMinRectangularity is < 0.5 or > 1.0)
        {
            failures.Add(
                $"Scanner:Belmeza:CropMinRectangularity = {options.CropMinRectangularity} is out " +
                "of range. Allowed [0.50, 1.00].");
        }
    }
}
