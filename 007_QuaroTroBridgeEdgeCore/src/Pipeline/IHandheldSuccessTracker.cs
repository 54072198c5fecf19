using System;
using System.Threading;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Records handheld successes and tells whether one falls inside a time window.
/// </summary>
public interface IHandheldSuccessTracker
{
    void NoteSuccess(DateTime utcNow);
    bool IsWithinWindow(DateTime utcNow, TimeSpan window);
}
