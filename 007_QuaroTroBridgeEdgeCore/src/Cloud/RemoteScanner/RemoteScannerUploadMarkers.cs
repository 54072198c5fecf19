/*
 * Marks a folder as uploaded by writing the upload time into two marker files, and later checks
 * for them.
 */
namespace QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;

/// <summary>
/// Marker files written into Remote Scanner upload folders once they have been uploaded.
/// </summary>
public static class RemoteScannerUploadMarkers
{
    public static readonly string[] MarkerNames = [".uploaded", ".uploaded.txt"];

    public static void Write(string folderPath, DateTime uploadedAtUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);

        // Creates the folder when it is missing, then overwrites each marker with the round-trip
        // ISO 8601 stamp.
        Directory.CreateDirectory(folderPath);
        var stamp = uploadedAtUtc.ToString("O");
        foreach (var name in MarkerNames)
        {
            var path = Path.Combine(folderPath, name);
            File.WriteAllText(path, stamp);
        }
    }

    public static bool IsMarked(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return false;
        }

        // Either marker alone is enough. A blank or missing folder counts as unmarked instead of
        // throwing.
        foreach (var name in MarkerNames)
        {
            if (File.Exists(Path.Combine(folderPath, name)))
            {
                return true;
            }
        }

        return false;
    }
}
