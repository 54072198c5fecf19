/*
 * Path-based access to session files: byte, text and stream reads, sync and async, plus async byte
 * and text writes; async members default their cancellation token.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroTro.Bridge.Edge.Core.Storage;

public interface ISessionStore
{
    byte[] ReadBytes(string path);
    Task<byte[]> ReadBytesAsync(string path, CancellationToken ct = default);
    string ReadText(string path);
    Task<string> ReadTextAsync(string path, CancellationToken ct = default);
    Stream OpenRead(string path);
    Task WriteBytesAsync(string path, byte[] payload, CancellationToken ct = default);
    Task WriteTextAsync(string path, string text, CancellationToken ct = default);
}
