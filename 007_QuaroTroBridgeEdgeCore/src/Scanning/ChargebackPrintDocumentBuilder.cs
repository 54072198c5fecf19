/*
 * BuildHtml turns one ChargebackPrintRequest into a single HTML string built in a StringBuilder:
 * an inline style block, a metadata table, a staff-notes box, a three-row evidence grid and a
 * footer. The private helpers append straight into that shared builder, so the order of calls is
 * the order of the output. Text values are HTML-encoded or replaced by a placeholder, and image
 * bytes are inlined as base64 data URIs whose mime type comes from sniffing the first two bytes.
 * The record time is shown in machine local time, while the footer print time stays in UTC.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Renders a chargeback record + image set into a self-contained HTML document
/// suitable for handing to a print host. All five image slots are inlined
/// as base64 data URIs so the printed document needs no external assets.
/// </summary>
public static class ChargebackPrintDocumentBuilder
{
    /// <summary>
    /// Shown for any null, empty or whitespace-only text value; it is appended without encoding.
    /// </summary>
    private const string Placeholder = "(none)";
    private const string MissingImage = "Not captured";

    /// <summary>
    /// Record and Images are read without their own null checks, so both must be set on the
    /// request.
    /// </summary>
    public static string BuildHtml(ChargebackPrintRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var rec = request.Record;
        // The buffer grows past 8 KB as images are added: base64 takes about 4 characters per 3
        // bytes, so a 300,000-byte JPEG adds about 400,000 characters.
        var sb = new StringBuilder(capacity: 8 * 1024);

        sb.Append("<!DOCTYPE html>");
        sb.Append("<html><head><meta charset='utf-8'>");
        sb.Append("<title>Chargeback Documentation</title>");
        sb.Append("<style>");
        sb.Append("body{font-family:'Segoe UI',Arial,sans-serif;font-size:10pt;color:#000;margin:0 12mm;}");
        sb.Append("h1{font-size:14pt;margin:10mm 0 4mm 0;text-align:center;letter-spacing:1px;}");
        sb.Append("h2{font-size:11pt;margin:6mm 0 2mm 0;border-bottom:1px solid #888;}");
        sb.Append("table.meta{width:100%;border-collapse:collapse;margin-bottom:4mm;}");
        sb.Append("table.meta td{padding:1mm 2mm;vertical-align:top;}");
        sb.Append("table.meta td.k{width:30mm;color:#444;font-weight:bold;}");
        sb.Append("table.grid{width:100%;border-collapse:collapse;}");
        sb.Append("table.grid td{width:50%;padding:1mm;border:1px solid #aaa;vertical-align:top;text-align:center;}");
        sb.Append("table.grid img{max-width:100%;max-height:65mm;}");
        sb.Append("table.grid .cell-label{font-weight:bold;margin-bottom:1mm;}");
        sb.Append(".empty-slot{color:#888;font-style:italic;padding:18mm 0;}");
        sb.Append(".notes{white-space:pre-wrap;border:1px solid #aaa;padding:2mm;min-height:16mm;}");
        sb.Append(".footer{margin-top:6mm;font-size:8pt;color:#666;text-align:center;}");
        sb.Append("</style></head><body>");

        sb.Append("<h1>CHARGEBACK DISPUTE DOCUMENTATION</h1>");

        sb.Append("<h2>Record</h2>");
        sb.Append("<table class='meta'>");
        AppendRow(sb, "Session",   rec.SessionId);
        // RecordedAtUtc is converted to this machine's local time, unlike the footer, which prints
        // the UTC value as given.
        AppendRow(sb, "Recorded",  FormatLocalTimestamp(rec.RecordedAtUtc));
        AppendRow(sb, "Staff",     rec.StaffName);
        AppendRow(sb, "Name",      rec.Name);
        AppendRow(sb, "ID Number", rec.IdNumber);
        AppendRow(sb, "Reason",    rec.Reason);
        sb.Append("</table>");

        sb.Append("<h2>Staff Notes</h2>");
        sb.Append("<div class='notes'>");
        // Encoded notes keep their line breaks on paper because the notes class uses pre-wrap.
        sb.Append(HtmlEncodeOrPlaceholder(request.StaffNotes));
        sb.Append("</div>");

        sb.Append("<h2>Evidence</h2>");
        sb.Append("<table class='grid'>");
        sb.Append("<tr>");
        AppendImageCell(sb, "ID Front",     request.Images.IdFront);
        AppendImageCell(sb, "ID Back",      request.Images.IdBack);
        sb.Append("</tr>");
        sb.Append("<tr>");
        AppendImageCell(sb, "Card Front",   request.Images.CardFront);
        AppendImageCell(sb, "Card Back",    request.Images.CardBack);
        sb.Append("</tr>");
        sb.Append("<tr>");
        // The webcam cell spans both columns, so the third row lines up with the two-cell rows
        // above it.
        AppendImageCell(sb, "Webcam",       request.Images.Webcam, colspan: 2);
        sb.Append("</tr>");
        sb.Append("</table>");

        sb.Append("<div class='footer'>Printed ");
        // Printed without any time-zone conversion; the literal that follows labels it as UTC.
        sb.Append(FormatTimestamp(request.PrintedAtUtc));
        sb.Append(" UTC &middot; QuaroTro Bridge Edge</div>");

        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// The key is always encoded; the value goes through HtmlEncodeOrPlaceholder, so a null or
    /// blank field prints "(none)".
    /// </summary>
    private static void AppendRow(StringBuilder sb, string key, string value)
    {
        sb.Append("<tr><td class='k'>");
        sb.Append(WebUtility.HtmlEncode(key));
        sb.Append("</td><td>");
        sb.Append(HtmlEncodeOrPlaceholder(value));
        sb.Append("</td></tr>");
    }

    private static void AppendImageCell(StringBuilder sb, string label, byte[]? payload, int colspan = 1)
    {
        // A colspan attribute is written only above 1, so the default gives a plain cell.
        if (colspan > 1)
        {
            sb.Append("<td colspan='");
            sb.Append(colspan.ToString(CultureInfo.InvariantCulture));
            sb.Append("'>");
        }
        else
        {
            sb.Append("<td>");
        }

        sb.Append("<div class='cell-label'>");
        sb.Append(WebUtility.HtmlEncode(label));
        sb.Append("</div>");

        // A null or zero-length payload gets the "Not captured" text, the same emptiness test that
        // ChargebackImageSet.HasAny uses.
        if (payload is { Length: > 0 })
        {
            sb.Append("<img src='data:");
            sb.Append(ImageMimeType(payload));
            sb.Append(";base64,");
            sb.Append(Convert.ToBase64String(payload));
            sb.Append("' alt='");
            sb.Append(WebUtility.HtmlEncode(label));
            sb.Append("'/>");
        }
        else
        {
            sb.Append("<div class='empty-slot'>");
            sb.Append(MissingImage);
            sb.Append("</div>");
        }

        sb.Append("</td>");
    }

    /// <summary>
    /// Whitespace counts as empty, so a value of "   " prints "(none)" rather than blank space.
    /// </summary>
    private static string HtmlEncodeOrPlaceholder(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? Placeholder
            : WebUtility.HtmlEncode(value);

    private static string FormatTimestamp(DateTime utc) =>
        utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// SpecifyKind marks the value as UTC even if it arrived as Local or Unspecified, so
    /// ToLocalTime always applies the machine offset: 14:00 UTC on a UTC+2 machine prints 16:00.
    /// </summary>
    private static string FormatLocalTimestamp(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc)
            .ToLocalTime()
            .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    // Sniff bytes so the data URI advertises the right mime type: JPEG by its
    // FF D8 marker, PNG otherwise.
    private static string ImageMimeType(byte[] payload) =>
        payload.Length >= 2 && payload[0] == 0xFF && payload[1] == 0xD8
            ? "image/jpeg"
            : "image/png";
}
