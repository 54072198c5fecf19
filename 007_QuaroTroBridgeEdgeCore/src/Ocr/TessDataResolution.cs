namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// Result of the ordered search for Tesseract's trained-data directory.
/// </summary>
public readonly record struct TessDataResolution(
	string? ResolvedPath,
	bool ConfiguredPathValid,
	IReadOnlyList<string> ProbedPaths,
	bool ModelSetFallback = false)
{
	/// <summary>
	/// Found depends only on the resolved path; a fallback still counts even when the configured
	/// path was invalid.
	/// </summary>
	public bool Found => ResolvedPath is not null;
}
