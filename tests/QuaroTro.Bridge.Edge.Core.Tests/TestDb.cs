using QuaroTro.Bridge.Edge.Core.Storage;

namespace QuaroTro.Bridge.Edge.Core.Tests;

internal sealed class FixedKeyProvider : ILocalDbKeyProvider
{
    public string GetPragmaKeyArgument() => "\"x'00'\"";
}

internal static class TestDb
{
    public static SessionDatabase Create() =>
        new(Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"), "sessions.db"), new FixedKeyProvider());
}
