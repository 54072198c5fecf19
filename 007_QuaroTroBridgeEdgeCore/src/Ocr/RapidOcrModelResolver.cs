namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// The one authority for locating RapidOCR v5 model assets. Every consumer asks this type
/// instead of re-deriving the probe order, so a second probe path can never drift from the
/// authoritative one.
/// </summary>
public static class RapidOcrModelResolver
{
    public const string DetectionModelFile = "ch_PP-OCRv5_mobile_det.onnx";
    public const string ClassificationModelFile = "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx";
    public const string RecognitionModelFile = "latin_PP-OCRv5_rec_mobile_infer.onnx";
    public const string DictionaryFile = "ppocrv5_latin_dict.txt";

    public const string ModelSubdirectory = "models";
    public const string ModelVersionFolder = "v5";

    /// <summary>Probe order: explicit setting first, then the application base directory,
    /// ProgramData, then LocalAppData.</summary>
    public static RapidOcrModelResolution Resolve(
        string? configuredDirectory,
        string appBaseDirectory,
        string programDataDirectory,
        string localAppDataDirectory,
        Func<string, bool>? fileExists = null)
    {
        // The fileExists delegate lets callers probe paths without touching the disk.
        fileExists ??= File.Exists;

        // A whitespace-only setting is treated as unset, so it is neither probed nor reported.
        var configured = string.IsNullOrWhiteSpace(configuredDirectory) ? null : configuredDirectory;
        var probed = new List<string>(capacity: 5);
        // The configured path, when present, is always at index 0, and the loop depends on that
        // position.
        if (configured is not null) probed.Add(configured);
        probed.Add(Path.Combine(appBaseDirectory, ModelSubdirectory, ModelVersionFolder));
        probed.Add(Path.Combine(
            programDataDirectory, "QuaroTro", "Edge", ModelSubdirectory, ModelVersionFolder));
        // Both ProgramData layouts are probed: the one with the Edge folder comes first, then the
        // one without.
        probed.Add(Path.Combine(programDataDirectory, "QuaroTro", ModelSubdirectory, ModelVersionFolder));
        probed.Add(Path.Combine(localAppDataDirectory, "QuaroTro", ModelSubdirectory, ModelVersionFolder));

        string? resolved = null;
        var configuredValid = false;
        IReadOnlyList<string> configuredMissing = [];
        for (var i = 0; i < probed.Count; i++)
        {
            var missing = MissingFilesIn(probed[i], fileExists);
            // Only the configured path's missing files are reported; gaps in fallback locations
            // are not kept.
            if (i == 0 && configured is not null) configuredMissing = missing;
            if (missing.Count == 0)
            {
                resolved = probed[i];
                // This stays false when a fallback directory wins, even though a bundle was found.
                configuredValid = configured is not null && i == 0;
                break;
            }
        }

        // All probed paths are returned, including any not reached after an earlier match, so logs
        // show the complete search.
        return new RapidOcrModelResolution(resolved, configuredValid, probed, configuredMissing);
    }

    /// <summary>The four required artifacts missing from <paramref name="directory"/> — the
    /// single definition of "a usable model bundle" across every consumer.</summary>
    public static IReadOnlyList<string> MissingFilesIn(string directory, Func<string, bool>? fileExists = null)
    {
        fileExists ??= File.Exists;
        List<string>? missing = null;
        foreach (var file in RequiredFiles)
        {
            if (!fileExists(Path.Combine(directory, file)))
            {
                (missing ??= new List<string>(RequiredFiles.Count)).Add(file);
            }
        }

        // When nothing is missing, no list is allocated and a shared empty array is returned.
        return missing ?? (IReadOnlyList<string>)Array.Empty<string>();
    }

    public static IReadOnlyList<string> RequiredFiles { get; } =
    [
        DetectionModelFile,
        ClassificationModelFile,
        RecognitionModelFile,
        DictionaryFile,
    ];
}

/// <summary>
/// Outcome of resolving the v5 model bundle. <see cref="ResolvedDirectory"/> is null when
/// no candidate holds a complete bundle; otherwise it is the first candidate that does, and
/// <see cref="ConfiguredPathValid"/> reports whether the *explicit* path — and not a
/// discovered copy — was the winner.
/// </summary>
public readonly record struct RapidOcrModelResolution(
    string? ResolvedDirectory,
    bool ConfiguredPathValid,
    IReadOnlyList<string> ProbedPaths,
    IReadOnlyList<string> MissingFiles)
{
    public bool Found => ResolvedDirectory is not null;
}
