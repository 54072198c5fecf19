/*
 * Records an update's from and to version strings and its UTC launch time.
 */
namespace QuaroTro.Bridge.Edge.Core.Cloud;

public sealed record PostUpdatePending(
    string FromVersion,
    string ToVersion,
    DateTime LaunchedAtUtc);
