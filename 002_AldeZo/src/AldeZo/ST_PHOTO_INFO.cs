namespace AldeZo;

/// <summary>
/// Photo area of an image result (ST_IMAGE_CONFIG); no caller reads its fields.
/// </summary>
public struct ST_PHOTO_INFO
{
}
