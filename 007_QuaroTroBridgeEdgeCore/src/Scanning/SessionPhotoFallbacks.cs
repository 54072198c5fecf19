/*
 * Holds the ordered lists of file names to look for in a session folder for each kind of photo;
 * the gallery list is the webcam list followed by the profile list.
 */
namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// The flat sets of candidate file names that may be served directly out of a session folder.
/// </summary>
public static class SessionPhotoFallbacks
{
    private static IReadOnlyList<string> Concat(IReadOnlyList<string> first, IReadOnlyList<string> second)
    {
        var result = new List<string>(first.Count + second.Count);
        result.AddRange(first);
        result.AddRange(second);
        return result;
    }

    public static readonly IReadOnlyList<string> ProfilePhotoCandidates = ["face_crop.jpg", "face_crop.png", "front_face.jpg", "webcam.jpg"];

    public static readonly IReadOnlyList<string> WebcamPhotoCandidates = ["webcam.jpg"];

    public static readonly IReadOnlyList<string> IdPortraitCandidates = ["face_crop.jpg", "face_crop.png", "front_face.jpg"];

    public static readonly IReadOnlyList<string> IdFrontCandidates = ["front.jpg"];

    public static readonly IReadOnlyList<string> IdBackCandidates = ["back.jpg"];

    /// <summary>
    /// Concat keeps duplicates, so webcam.jpg appears both first and last here. This field must
    /// stay below the lists it combines, because static initializers run in text order and those
    /// lists would otherwise still be null.
    /// </summary>
    public static readonly IReadOnlyList<string> GalleryPhotoCandidates = Concat(WebcamPhotoCandidates, ProfilePhotoCandidates);
}
