using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Exposes the worker as text input and output plus exit state, kill and dispose.
/// </summary>
public interface IBelmezaAviScanWorkerProcess
{
    TextWriter Input { get; }
    TextReader Output { get; }
    bool HasExited { get; }
    void Kill();
    void Dispose();
}
