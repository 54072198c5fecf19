using System.Drawing;
namespace QuaroTro.Bridge.Edge.Core.Orientation;
/// <summary>
/// One signal's opinion about the correct orientation of a captured license image.
/// </summary>
/// <param name="Rotation">Rotation this signal believes is correct.</param>
/// <param name="Source">Which signal produced the vote.</param>
/// <param name="Confidence">Signal strength 0..1.</param>
public sealed record OrientationVote(RotateFlipType Rotation, OrientationSignal Source, float Confidence);
