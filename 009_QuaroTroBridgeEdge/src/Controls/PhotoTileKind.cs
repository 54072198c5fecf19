namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>The photo tiles of a session.</summary>
public enum PhotoTileKind
{
    IdFront,
    IdBack,
    IdPortrait,
    Webcam,
}

/// <summary>Which tiles a <see cref="SessionPhotoTiles"/> shows: the two faces, or the faces and both card sides.</summary>
public enum SessionPhotoLayout
{
    FacesOnly,
    FacesAndCard,
}
