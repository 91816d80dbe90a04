/*
 * Writes a list of scan items to a file, choosing the format from the file extension. RTF and DOC
 * text and DOCX bytes come from EditableReportExporter; HTML, JSON, plain text and CSV are built
 * here as strings; any other extension, including none, produces a PDF laid out by the nested page
 * writer. ExportAsync first applies redaction through PrepareItems and collects the items once, so
 * every format sees the same list. DOCX and PDF output go to a sibling .tmp file that is then
 * moved over the destination, and I/O and access failures are rethrown as
 * InvalidOperationException with a message for the user. The text, HTML and PDF layouts group
 * items by category, ignoring case.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Snippets.Font;

namespace RigCheck;

internal static class ReportExporter
{
    /// <summary>
    /// Printed as the creator line in the text, HTML, JSON and PDF headers, and set as the PDF
    /// Creator property.
    /// </summary>
    internal const string ApplicationName = "RigCheck by Zalbefen Studios";
    /// <summary>
    /// Appears in the text, HTML and PDF headers, and as a link in HTML.
    /// </summary>
    internal const string Website = "https://rigcheck.example/";

    /// <summary>
    /// Used only by BuildJsonExport: camelCase property names, enums written as camelCase strings
    /// with integer enum values disallowed by the false argument, and a nesting limit of 16.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) },
        MaxDepth = 16,
    };

    /// <summary>
    /// A static constructor runs once before any member of the class is first used, so these font
    /// settings are in place before the first XFont is created.
    /// </summary>
    static ReportExporter()
    {
        // The PDF writer asks for Segoe UI: Windows' own copy where it exists, PDFsharp's built-in fonts elsewhere.
        GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        GlobalFontSettings.FallbackFontResolver = new FailsafeFontResolver();
    }

    /// <summary>
    /// Cancellation is checked by the builders and the writes. In the DOCX and PDF branches a
    /// failed or cancelled build deletes the temporary file, but a failure during the final move is
    /// only wrapped and does not delete it.
    /// </summary>
    public static async Task ExportAsync(IEnumerable<SpecItem> specs,
                                         string filePath,
                                         ExportOptions options,
                                         CancellationToken cancellationToken)
    {
        // ToList runs the lazy PrepareItems once. Without it, each grouping or serialiser pass
        // would redo the redaction, and BuildPdfExport needs an IReadOnlyList.
        var items = PrepareItems(specs, options).ToList();
        var extension = Path.GetExtension(filePath);
        // Only the DOCX and PDF paths use this sibling file; for example, report.pdf is first
        // written as report.pdf.tmp and then renamed.
        var temporaryPath = filePath + ".tmp";
        // The extension match ignores case, so .RTF and .Doc also take this branch, which writes
        // straight to filePath.
        if (string.Equals(extension, ".rtf", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".doc", StringComparison.OrdinalIgnoreCase))
        {
            // The builder runs on the thread pool, and the token is passed both to Task.Run and
            // into the builder itself.
            var rtf = await Task.Run(() => EditableReportExporter.BuildRtf(items, options, cancellationToken), cancellationToken);
            // Encoding.ASCII turns any character above 127 into '?', so only the ASCII range of
            // the returned string is written as is.
            await File.WriteAllTextAsync(filePath,
                                         rtf,
                                         Encoding.ASCII,
                                         cancellationToken);
            return;
        }

        if (string.Equals(extension, ".docx", StringComparison.OrdinalIgnoreCase))
        {
            var bytes = await Task.Run(() => EditableReportExporter.BuildWord(items, options, cancellationToken), cancellationToken);
            // Writing to the temporary path first leaves any existing file at filePath untouched
            // until all the bytes are on disk.
            try
            {
                await File.WriteAllBytesAsync(temporaryPath, bytes, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation removes the partial file and rethrows unchanged, so callers still
                // see OperationCanceledException rather than the wrapped error.
                TryDelete(temporaryPath);
                throw;
            }
            catch (IOException ioException)
            {
                TryDelete(temporaryPath);
                throw new InvalidOperationException("The Word document could not be created. Is the destination read-only, locked, or unavailable?", ioException);
            }
            catch (UnauthorizedAccessException accessException)
            {
                TryDelete(temporaryPath);
                throw new InvalidOperationException("The Word document could not be created. Is the destination read-only, locked, or unavailable?", accessException);
            }

            try
            {
                // The overwrite flag lets the move replace an existing destination instead of
                // throwing because the file exists.
                File.Move(temporaryPath, filePath, true);
            }
            catch (IOException ioException)
            {
                throw new InvalidOperationException("The Word document could not be saved completely. Is the destination read-only, locked, or unavailable?", ioException);
            }
            catch (UnauthorizedAccessException accessException)
            {
                throw new InvalidOperationException("The Word document could not be saved completely. Is the destination read-only, locked, or unavailable?", accessException);
            }
            return;
        }

        // Lower-casing lets .HTML or .Json match the switch. Any extension not listed yields null
        // and falls through to the PDF path below.
        var format = extension.ToLowerInvariant();
        var text = format switch
        {
            ".html" => BuildHtmlExport(items, options),
            ".json" => BuildJsonExport(items),
            ".txt" => BuildTextExport(items, options),
            ".csv" => BuildCsvExport(items),
            _ => null,
        };
        if (text is not null)
        {
            // JSON readers reject a byte-order mark; spreadsheets need it to read a CSV file as UTF-8.
            var encoding = format == ".json" ? new UTF8Encoding(false) : Encoding.UTF8;
            await File.WriteAllTextAsync(filePath, text, encoding, cancellationToken);
            return;
        }

        // The PDF is laid out off the calling thread and saved straight to the temporary path,
        // then moved into place as in the DOCX branch.
        try
        {
            await Task.Run(() => BuildPdfExport(items, temporaryPath, options, cancellationToken), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            TryDelete(temporaryPath);
            throw;
        }
        catch (IOException ioException)
        {
            TryDelete(temporaryPath);
            throw new InvalidOperationException("The PDF could not be created. Is the destination read-only, locked, or unavailable?", ioException);
        }
        catch (UnauthorizedAccessException accessException)
        {
            TryDelete(temporaryPath);
            throw new InvalidOperationException("The PDF could not be created. Is the destination read-only, locked, or unavailable?", accessException);
        }

        try
        {
            File.Move(temporaryPath, filePath, true);
        }
        catch (IOException ioException)
        {
            throw new InvalidOperationException("The PDF could not be saved completely. Is the destination read-only, locked, or unavailable?", ioException);
        }
        catch (UnauthorizedAccessException accessException)
        {
            throw new InvalidOperationException("The PDF could not be saved completely. Is the destination read-only, locked, or unavailable?", accessException);
        }
    }

    /// <summary>
    /// File.Delete does nothing when the temporary file was never created, so this is also safe to
    /// call after an early failure.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // A half-written temporary file that cannot be removed must not hide the original error.
        }
    }

    /// <summary>
    /// Groups appear in the order each category is first seen, and items keep their input order
    /// within a group. The heading keeps the spelling of the first item, so 'CPU' and 'cpu' merge
    /// under whichever comes first. Underlines match the text length: a 12-character title gets 12
    /// '=' signs.
    /// </summary>
    public static string BuildTextExport(IEnumerable<SpecItem> specs, ExportOptions? options = null)
    {
        options ??= new ExportOptions();
        var builder = new StringBuilder();
        builder.AppendLine(options.ReportTitle);
        builder.AppendLine(new string('=', options.ReportTitle.Length));
        builder.AppendLine(ApplicationName);
        // Uses local time in the general format of the current culture, so the stamp's layout
        // varies with the machine's locale.
        builder.AppendLine($"Created: {DateTimeOffset.Now:G}");
        builder.AppendLine($"Website: {Website}");
        builder.AppendLine();

        foreach (var group in specs.GroupBy(spec => spec.Category, StringComparer.OrdinalIgnoreCase))
        {
            builder.AppendLine(group.Key);
            builder.AppendLine(new string('-', group.Key.Length));
            foreach (var item in group)
            {
                // Items with a blank value print only their name, for example 'Secure Boot' rather
                // than 'Secure Boot: '.
                builder.AppendLine(string.IsNullOrWhiteSpace(item.Value) ? item.Name : $"{item.Name}: {item.Value}");
            }
            builder.AppendLine();
        }

        // TrimEnd drops the blank line and trailing newline left after the last group.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Rows stay in input order, not grouped by category, and every field, including Severity, is
    /// quoted and passes the formula check. The header row is always present, so an empty list
    /// yields just that line.
    /// </summary>
    internal static string BuildCsvExport(IEnumerable<SpecItem> specs)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Category,Item,Value,Severity");
        foreach (var item in specs)
        {
            builder.Append(EscapeCsv(item.Category)).Append(',')
                   .Append(EscapeCsv(item.Name)).Append(',')
                   .Append(EscapeCsv(item.Value)).Append(',')
                   .Append(EscapeCsv(item.Severity.ToString()))
                   .AppendLine();
        }
        return builder.ToString();
    }

    /// <summary>
    /// A null value becomes an empty quoted field. Inner quotes are doubled, so a value 15" panel
    /// is written as "15"" panel".
    /// </summary>
    internal static string EscapeCsv(string? value)
    {
        var protectedValue = ProtectSpreadsheetFormula(value);
        var escaped = protectedValue.Replace("\"", "\"\"");
        return $"\"{escaped}\"";
    }

    /// <summary>
    /// Prefixes an apostrophe so spreadsheet programs show the text instead of evaluating it. The
    /// marker is looked for at the first non-whitespace character, so '  =1+1' becomes "'  =1+1".
    /// </summary>
    internal static string ProtectSpreadsheetFormula(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var index = 0;
        while (index < value.Length && char.IsWhiteSpace(value[index])) index++;
        // A value made only of whitespace is returned unchanged, even one that starts with a tab.
        if (index >= value.Length) return value;

        var startsWithExecutableMarker = value[index] is '+' or '-' or '=' or '@';
        // This test reads value[0], not value[index]: "\tabc" gets the prefix even though its
        // first visible character is a letter.
        var startsWithControlMarker = value[0] is '\t' or '\r' or '\n';
        return startsWithExecutableMarker || startsWithControlMarker ? "'" + value : value;
    }

    /// <summary>
    /// A lazy iterator. With RedactSensitive on, each sensitive item is replaced by a copy whose
    /// Value is [Redacted], and the caller's items are left unchanged.
    /// </summary>
    internal static IEnumerable<SpecItem> PrepareItems(IEnumerable<SpecItem> specs, ExportOptions options)
    {
        foreach (var item in specs)
        {
            yield return options.RedactSensitive && item.IsSensitive
                ? item with { Value = "[Redacted]" }
                : item;
        }
    }

    /// <summary>
    /// The anonymous object's member names are already lowercase, so the camelCase policy matters
    /// only for the item properties. createdUtc is a UTC time, unlike the local stamps in the other
    /// formats, and no title or grouping is written.
    /// </summary>
    private static string BuildJsonExport(IEnumerable<SpecItem> specs)
    {
        var payload = new
        {
            application = ApplicationName,
            createdUtc = DateTimeOffset.UtcNow,
            items = specs,
        };

        return JsonSerializer.Serialize(payload, JsonOptions);
    }

    /// <summary>
    /// Builds a self-contained page with inline CSS. Title, timestamp, category, name and value all
    /// go through HtmlEncode. Items are grouped into one section and table per category, as in the
    /// text export.
    /// </summary>
    private static string BuildHtmlExport(IEnumerable<SpecItem> specs, ExportOptions options)
    {
        var builder = new StringBuilder();
        builder.AppendLine("<!doctype html>");
        builder.AppendLine("<html lang=\"en\"><head><meta charset=\"utf-8\">");
        builder.Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>")
               .Append(System.Net.WebUtility.HtmlEncode(options.ReportTitle)).AppendLine("</title>");
        // The print media rule drops the page background and asks the browser not to split a
        // category section across printed pages.
        builder.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:2rem;color:#0f172a;background:#f8fafc}main{max-width:1100px;margin:auto}h1{margin-bottom:.25rem}.meta{color:#64748b;margin-bottom:2rem}section{background:#fff;border:1px solid #d8e1ec;border-radius:14px;margin:1rem 0;padding:1rem 1.25rem}table{width:100%;border-collapse:collapse}th,td{text-align:left;padding:.6rem;border-bottom:1px solid #e2e8f0;vertical-align:top}th{width:32%;color:#0369a1}.warning{color:#b45309}.error{color:#b91c1c}@media print{body{background:#fff;margin:0}section{break-inside:avoid}}</style></head><body><main>");
        builder.Append("<h1>").Append(System.Net.WebUtility.HtmlEncode(options.ReportTitle)).AppendLine("</h1>");
        builder.Append("<div class=\"meta\"><strong>").Append(ApplicationName).Append("</strong><br>Created ")
               .Append(System.Net.WebUtility.HtmlEncode(DateTimeOffset.Now.ToString("G")))
               .Append("<br><a href=\"").Append(Website).Append("\">").Append(Website).AppendLine("</a></div>");
        foreach (var group in specs.GroupBy(spec => spec.Category, StringComparer.OrdinalIgnoreCase))
        {
            builder.Append("<section><h2>").Append(System.Net.WebUtility.HtmlEncode(group.Key)).AppendLine("</h2><table>");
            foreach (var item in group)
            {
                // Only Warning and Error get a class; any other severity gets an empty class
                // attribute, which no style rule matches.
                var cssClass = item.Severity switch
                {
                    SpecSeverity.Warning => "warning",
                    SpecSeverity.Error => "error",
                    _ => string.Empty,
                };
                builder.Append("<tr class=\"").Append(cssClass).Append("\"><th>")
                       .Append(System.Net.WebUtility.HtmlEncode(item.Name)).Append("</th><td>")
                       .Append(System.Net.WebUtility.HtmlEncode(item.Value)).AppendLine("</td></tr>");
            }
            builder.AppendLine("</table></section>");
        }
        builder.AppendLine("</main></body></html>");
        return builder.ToString();
    }

    /// <summary>
    /// Layout order: the title, three header lines and 8 points of space, then for each category a
    /// heading, its items indented 8 points, and another 8 points. The writer is declared after the
    /// document, so it is disposed first and releases the last page's graphics before the document.
    /// </summary>
    private static void BuildPdfExport(IReadOnlyList<SpecItem> specs, string filePath, ExportOptions options, CancellationToken cancellationToken)
    {
        using var document = new PdfDocument();
        document.Info.Title = options.ReportTitle;
        document.Info.Subject = "System scan export";
        document.Info.Creator = ApplicationName;

        using var writer = new PdfReportWriter(document);
        writer.WriteTitle(options.ReportTitle, cancellationToken);
        writer.WriteBodyLine(ApplicationName, cancellationToken);
        writer.WriteBodyLine($"Created: {DateTimeOffset.Now:G}", cancellationToken);
        writer.WriteBodyLine($"Website: {Website}", cancellationToken);
        writer.AddVerticalSpace(8);

        foreach (var group in specs.GroupBy(spec => spec.Category, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            writer.WriteHeading(group.Key, cancellationToken);
            foreach (var item in group)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var line = string.IsNullOrWhiteSpace(item.Value) ? item.Name : $"{item.Name}: {item.Value}";
                writer.WriteBodyLine(line, cancellationToken, 8);
            }
            writer.AddVerticalSpace(8);
        }

        // A last check before saving, so a cancellation that arrives after layout still prevents a
        // file from being written.
        cancellationToken.ThrowIfCancellationRequested();
        document.Save(filePath);
    }

    /// <summary>
    /// A flowing-text writer: _y is the top of the next line on the current page, in points. Each
    /// write wraps text to the page width and starts a new A4 page when the next line would pass
    /// the bottom margin. Only one XGraphics is open at a time, because AddPage disposes the
    /// previous one.
    /// </summary>
    private sealed class PdfReportWriter : IDisposable
    {
        private const double LeftMargin = 40;
        private const double TopMargin = 40;
        private const double BottomMargin = 40;
        private const double LineSpacing = 4;

        private readonly PdfDocument _document;
        private readonly XFont _titleFont = new("Segoe UI", 18, XFontStyleEx.Bold);
        private readonly XFont _headingFont = new("Segoe UI", 13, XFontStyleEx.Bold);
        private readonly XFont _bodyFont = new("Segoe UI", 10, XFontStyleEx.Regular);
        /// <summary>
        /// The constructor sets both of these through AddPage, hence the null-forgiving
        /// initialisers.
        /// </summary>
        private PdfPage _page = null!;
        private XGraphics _graphics = null!;
        private double _y;

        public PdfReportWriter(PdfDocument document)
        {
            _document = document;
            AddPage();
        }

        public void WriteTitle(string text, CancellationToken cancellationToken)
        {
            WriteWrapped(text, _titleFont, XBrushes.Black, 0, cancellationToken);
            AddVerticalSpace(8);
        }

        public void WriteHeading(string text, CancellationToken cancellationToken)
        {
            EnsureSpace(_headingFont.GetHeight() + LineSpacing);
            WriteWrapped(text, _headingFont, XBrushes.DarkSlateGray, 0, cancellationToken);
            AddVerticalSpace(4);
        }

        public void WriteBodyLine(string text, CancellationToken cancellationToken, double indent = 0)
        {
            WriteWrapped(text, _bodyFont, XBrushes.Black, indent, cancellationToken);
        }

        /// <summary>
        /// Only moves the cursor and never breaks the page, so any overflow is handled by the next
        /// write's EnsureSpace.
        /// </summary>
        public void AddVerticalSpace(double amount) => _y += amount;

        public void Dispose() => _graphics.Dispose();

        private void WriteWrapped(string text, XFont font, XBrush brush, double indent, CancellationToken cancellationToken)
        {
            // On A4, about 595 points wide, a body line indented 8 gets roughly 595 - 80 - 8 = 507
            // points.
            var maxWidth = _page.Width.Point - LeftMargin * 2 - indent;
            foreach (var line in WrapText(text, font, maxWidth))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each line advances by the font's line height plus 4 points of spacing.
                var height = font.GetHeight() + LineSpacing;
                EnsureSpace(height);
                var rect = new XRect(LeftMargin + indent, _y, maxWidth, font.Height);
                // With TopLeft alignment the text hangs below the rectangle's top edge, so _y
                // marks the top of the line.
                _graphics.DrawString(line, font, brush, rect, XStringFormats.TopLeft);
                _y += height;
            }
        }

        private IEnumerable<string> WrapText(string text, XFont font, double maxWidth)
        {
            // CRLF and lone CR become LF so each source line wraps on its own. Tabs become four
            // spaces because wrapping splits only on spaces.
            var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "    ");
            foreach (var paragraph in normalized.Split('\n'))
            {
                foreach (var wrappedLine in WrapParagraph(paragraph, font, maxWidth))
                {
                    yield return wrappedLine;
                }
            }
        }

        private IEnumerable<string> WrapParagraph(string text, XFont font, double maxWidth)
        {
            // A blank paragraph yields one empty line, so an empty line inside the text still
            // takes vertical space.
            if (string.IsNullOrWhiteSpace(text))
            {
                yield return string.Empty;
                yield break;
            }

            // RemoveEmptyEntries collapses runs of spaces, and rebuilt lines join words with
            // single spaces.
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var currentLine = new StringBuilder();
            foreach (var word in words)
            {
                foreach (var segment in SplitLongToken(word, font, maxWidth))
                {
                    // Greedy fill: a segment joins the current line while the measured width fits.
                    // Otherwise the line is emitted and the segment starts a new one.
                    var candidate = currentLine.Length == 0 ? segment : currentLine + " " + segment;
                    if (_graphics.MeasureString(candidate, font).Width <= maxWidth)
                    {
                        currentLine.Clear();
                        currentLine.Append(candidate);
                    }
                    else
                    {
                        if (currentLine.Length > 0)
                        {
                            yield return currentLine.ToString();
                            currentLine.Clear();
                        }

                        currentLine.Append(segment);
                    }
                }
            }

            if (currentLine.Length > 0)
            {
                yield return currentLine.ToString();
            }
        }

        /// <summary>
        /// Cuts a word wider than the line into runs of characters that each fit. The first
        /// character of every run is kept even if it alone is too wide, so the loop always moves
        /// forward.
        /// </summary>
        private IEnumerable<string> SplitLongToken(string token, XFont font, double maxWidth)
        {
            if (_graphics.MeasureString(token, font).Width <= maxWidth)
            {
                yield return token;
                yield break;
            }

            var segment = new StringBuilder();
            foreach (var character in token)
            {
                var candidate = segment.ToString() + character;
                if (segment.Length > 0 && _graphics.MeasureString(candidate, font).Width > maxWidth)
                {
                    yield return segment.ToString();
                    segment.Clear();
                }

                segment.Append(character);
            }

            if (segment.Length > 0)
            {
                yield return segment.ToString();
            }
        }

        /// <summary>
        /// Starts a new page when the next line's bottom would pass 40 points above the page's
        /// lower edge. A line taller than a whole page is still drawn on the fresh page.
        /// </summary>
        private void EnsureSpace(double requiredHeight)
        {
            if (_y + requiredHeight <= _page.Height.Point - BottomMargin)
            {
                return;
            }

            AddPage();
        }

        /// <summary>
        /// Disposes the previous page's graphics before opening graphics for the new page. The
        /// null-conditional covers the first call from the constructor. The size is set before
        /// FromPdfPage, so drawing uses A4 dimensions.
        /// </summary>
        private void AddPage()
        {
            _graphics?.Dispose();
            _page = _document.AddPage();
            _page.Size = PdfSharp.PageSize.A4;
            _graphics = XGraphics.FromPdfPage(_page);
            _y = TopMargin;
        }
    }
}
