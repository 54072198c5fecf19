namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// Off-thread dispatch for synchronous OCR reads. Blocking native reads must never run on a
/// UI message-pump thread, so any caller may await from anywhere and the read itself always
/// executes on the thread pool.
/// </summary>
internal static class OcrReadDispatch
{
	/// <summary>
	/// Passing ct to Task.Run only prevents a queued read from starting; a read already running is
	/// not interrupted.
	/// </summary>
	public static Task<T> RunAsync<T>(Func<T> read, CancellationToken ct) where T : class =>
		Task.Run(read, ct);
}
