namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Solicitud de re-escaneo puntual sobre un <c>SessionSnapshot</c> existente, emitida
/// cuando el operador pide aprobación sin abrir otra transacción. Cada request lleva un
/// <see cref="TaskCompletionSource{TResult}"/> que el consumer resuelve cuando el operador
/// elige una de las dos opciones (Re-escanear / Descartar).
/// </summary>
/// <param name="SessionId">
/// SessionId del <c>SessionSnapshot</c> target.
/// </param>
/// <param name="Response">
/// TCS que el consumer debe resolver cuando el operador decida.
/// </param>
public sealed record SoftRescanRequest(
    string SessionId,
    TaskCompletionSource<SoftRescanChoice> Response);
