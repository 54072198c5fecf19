using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Core.VisitHistory;
using Xunit;

namespace QuaroTro.Bridge.Edge.Core.Tests;

public class SessionStoreTests
{
    private static SessionIndexRow Row(string id, string verdict, string last, DateTime capturedUtc) =>
        new(id, capturedUtc, verdict, "M500", "/sessions/" + id, "D1234567", "ANNA", last, "F", "DL", null,
            new DateOnly(1990, 5, 17), "CA", IsUploaded: false);

    [Fact]
    public async Task Indexed_sessions_feed_todays_counts_and_visit_history()
    {
        var db = TestDb.Create();
        var writer = new SessionIndexWriter(db, NullLogger<SessionIndexWriter>.Instance);
        var now = DateTime.UtcNow;
        await writer.InsertAsync(Row("s1", "Allow", "SMITH", now.AddMinutes(-2)), CancellationToken.None);
        await writer.InsertAsync(Row("s2", "Deny", "SMITH", now.AddMinutes(-1)), CancellationToken.None);

        var stats = new SqliteSessionQueryService(db, Options.Create(new SessionStorageOptions()),
            NullLogger<SqliteSessionQueryService>.Instance).GetTodayStats();
        Assert.Equal((2, 1, 1), (stats.Total, stats.Allowed, stats.Denied));

        var history = new SqliteVisitHistoryService(db, Options.Create(new RetentionOptions()),
            NullLogger<SqliteVisitHistoryService>.Instance);
        var found = await history.SearchAsync("smith", 10, CancellationToken.None);
        var newestVisit = Assert.Single(found);
        Assert.Equal(("s2", "M500"), (newestVisit.SessionId, newestVisit.ScannerFamily));

        var earlier = await history.GetRecentForIdentityAsync("D1234567", null, null, null, 10, "s2", CancellationToken.None);
        Assert.Equal("s1", Assert.Single(earlier).SessionId);
    }

    [Fact]
    public void Database_health_check_turns_red_on_a_corrupt_file()
    {
        var healthy = TestDb.Create();
        Assert.Equal(HealthState.Healthy, new SessionDatabaseHealthCheck(healthy).Check().State);

        var corrupt = TestDb.Create();
        Directory.CreateDirectory(Path.GetDirectoryName(corrupt.DatabasePath)!);
        File.WriteAllBytes(corrupt.DatabasePath, Enumerable.Repeat((byte)0x5A, 8192).ToArray());
        Assert.Equal(HealthState.Unhealthy, new SessionDatabaseHealthCheck(corrupt).Check().State);
    }
}
