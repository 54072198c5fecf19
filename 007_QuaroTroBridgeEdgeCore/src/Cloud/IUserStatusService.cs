namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>Outcome of a user-status (loyalty tier) call; <see cref="UserStatus"/> is set on a successful read.</summary>
public sealed record UserStatusResult(bool Success, string? UserStatus = null, string? ErrorMessage = null);

/// <summary>The cloud's per-person status (loyalty tier), keyed by ID number with name and birth date.</summary>
public interface IUserStatusService
{
    Task<UserStatusResult> GetStatusAsync(string idNumber, string? firstName, string? lastName, string? dateOfBirth, CancellationToken ct);

    Task<UserStatusResult> SetStatusAsync(string idNumber, string userStatus, string? firstName, string? lastName, string? dateOfBirth, CancellationToken ct);
}
