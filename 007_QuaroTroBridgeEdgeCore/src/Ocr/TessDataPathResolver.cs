/*
 * Finds the first tessdata directory that holds the language's .traineddata file by probing
 * candidate directories in a fixed order. The order is the configured path (when given), then the
 * application base directory, then three fixed folders under the shared and per-user data roots. A
 * requested model set is tried as a subfolder of every root before any plain root is tried. The
 * existence checks can be injected, so resolution can run against a fake file system. The result
 * carries the chosen directory, all probed paths, and where the hit came from.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QuaroTro.Bridge.Edge.Core.Ocr;

public static class TessDataPathResolver
{
    public static TessDataResolution Resolve(
        string configuredPath,
        string language,
        string appBaseDirectory,
        string programDataDirectory,
        string localAppDataDirectory,
        Func<string, bool> directoryExists = null,
        Func<string, bool> fileExists = null,
        string modelSet = null)
    {
        directoryExists ??= Directory.Exists;
        fileExists ??= File.Exists;

        if (string.IsNullOrWhiteSpace(language))
            throw new ArgumentException("language must be non-empty", nameof(language));

        var modelFileName = language + ".traineddata";
        var fallbackRoots = new List<string>(5);

        // A null, empty or whitespace configured path adds no root and can never count as valid.
        var trimmedConfigured = string.IsNullOrWhiteSpace(configuredPath) ? null : configuredPath;
        if (trimmedConfigured is not null)
            fallbackRoots.Add(trimmedConfigured);

        fallbackRoots.Add(Path.Combine(appBaseDirectory, "tessdata"));
        fallbackRoots.Add(Path.Combine(programDataDirectory, "QuaroTro", "Edge", "tessdata"));
        fallbackRoots.Add(Path.Combine(programDataDirectory, "QuaroTro", "tessdata"));
        fallbackRoots.Add(Path.Combine(localAppDataDirectory, "QuaroTro", "tessdata"));

        // A trimmed model set nests under every rung and is probed before the rungs themselves.
        // Empty or whitespace means no nesting, which adds no path.
        var trimmedModelSet = string.IsNullOrWhiteSpace(modelSet) ? null : modelSet.Trim();

        var probedPaths = new List<string>(fallbackRoots.Count * 2);
        var modelSetRungCount = 0;
        if (trimmedModelSet is not null)
            foreach (var root in fallbackRoots)
                probedPaths.Add(Path.Combine(root, trimmedModelSet));

        modelSetRungCount = probedPaths.Count;
        probedPaths.AddRange(fallbackRoots);

        var configuredPathValid = false;
        var modelSetFallback = false;
        string resolvedPath = null;

        for (var i = 0; i < probedPaths.Count; i++)
        {
            var candidate = probedPaths[i];
            if (!directoryExists(candidate))
                continue;
            if (!fileExists(Path.Combine(candidate, modelFileName)))
                continue;

            resolvedPath = candidate;
            // Example with a configured path and model set "best": the first five paths are the
            // best-subfolders and the last five are the plain roots, so modelSetRungCount is 5.
            // Index 0 (configured/best) and index 5 (configured) count as the configured path.
            // With no model set, the count is 0, so only index 0 matches.
            configuredPathValid = trimmedConfigured is not null
                && (i == 0 || i == modelSetRungCount);
            modelSetFallback = trimmedModelSet is not null && i >= modelSetRungCount;
            break;
        }

        return new TessDataResolution(resolvedPath, configuredPathValid, probedPaths, modelSetFallback);
    }
}
