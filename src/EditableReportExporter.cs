/*
 * Turns a scan's spec items into one list of styled lines (text, size, bold) and renders that list
 * either as an RTF string or as a minimal Word package built in memory. BuildLines is a lazy
 * iterator, so grouping and the cancellation check run while BuildRtf or BuildWord consume it, and
 * a cancellation surfaces from inside those calls. Sizes are in half-points, the unit both RTF's
 * \fs and Word's w:sz use.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace RigCheck;

// Writes the report as RTF or as a Word document, with the same content and order as the PDF.
internal static class EditableReportExporter
{
    /// <summary>
    /// Half-points: 36 renders as 18 pt, 26 as 13 pt and 20 as 10 pt in both formats.
    /// </summary>
    private const int TitleSize = 36;
    private const int HeadingSize = 26;
    private const int BodySize = 20;
    /// <summary>
    /// Namespaces of the three XML parts a minimal Word package needs: the document body, the
    /// content-type map and the package relationships.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
    private static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/package/2006/relationships";

    public static string BuildRtf(IReadOnlyList<SpecItem> items, ExportOptions options, CancellationToken cancellationToken)
    {
        // Declares font 0 as Segoe UI and makes it the default, so no run needs a font switch.
        var builder = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Segoe UI;}}").AppendLine();
        foreach (var (text, size, bold) in BuildLines(items, options, cancellationToken))
        {
            // Each line is its own group, so bold and size reset after it; a heading opens as
            // {\b\fs26 and a body line as {\fs20.
            builder.Append(bold ? @"{\b\fs" : @"{\fs").Append(size.ToString(CultureInfo.InvariantCulture)).Append(' ');
            foreach (var character in text)
            {
                builder.Append(character switch
                {
                    '\\' or '{' or '}' => "\\" + character,
                    > '\x7f' => @"\u" + ((short)character).ToString(CultureInfo.InvariantCulture) + "?",
                    _ => character.ToString()
                });
            }

            builder.AppendLine(@"}\par");
        }

        return builder.Append('}').ToString();
    }

    public static byte[] BuildWord(IReadOnlyList<SpecItem> items, ExportOptions options, CancellationToken cancellationToken)
    {
        // One paragraph with one run per line; XElement ignores the null child, so non-bold lines
        // get no w:b, and xml:space=preserve keeps leading or trailing spaces.
        var body = new XElement(W + "body", BuildLines(items, options, cancellationToken).Select(line =>
            new XElement(W + "p",
                new XElement(W + "r",
                    new XElement(W + "rPr",
                        line.Bold ? new XElement(W + "b") : null,
                        new XElement(W + "sz", new XAttribute(W + "val", line.Size))),
                    new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), line.Text)))));

        using var stream = new MemoryStream();
        // The archive is disposed in its own block before ToArray because the zip central
        // directory is written on disposal; reading the stream earlier would give an incomplete
        // file.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            // Maps .rels and .xml parts to their content types and marks document.xml as the main
            // WordprocessingML part.
            WritePart(archive, "[Content_Types].xml", new XElement(ContentTypes + "Types",
                new XElement(ContentTypes + "Default",
                    new XAttribute("Extension", "rels"),
                    new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(ContentTypes + "Default",
                    new XAttribute("Extension", "xml"),
                    new XAttribute("ContentType", "application/xml")),
                new XElement(ContentTypes + "Override",
                    new XAttribute("PartName", "/word/document.xml"),
                    new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"))));
            // The package relationship that points the officeDocument role at word/document.xml.
            WritePart(archive, "_rels/.rels", new XElement(Relationships + "Relationships",
                new XElement(Relationships + "Relationship",
                    new XAttribute("Id", "rId1"),
                    new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"),
                    new XAttribute("Target", "word/document.xml"))));
            WritePart(archive, "word/document.xml", new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), body));
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Yields four header lines, then per category a blank spacer, a bold heading and one line per
    /// item. GroupBy keeps the order in which categories first appear; categories differing only in
    /// case share a group named after its first item. A blank value prints the name alone,
    /// otherwise 'Name: Value'.
    /// </summary>
    private static IEnumerable<(string Text, int Size, bool Bold)> BuildLines(IReadOnlyList<SpecItem> items, ExportOptions options, CancellationToken cancellationToken)
    {
        yield return (options.ReportTitle, TitleSize, true);
        yield return (ReportExporter.ApplicationName, BodySize, false);
        yield return ($"Created: {DateTimeOffset.Now:G}", BodySize, false);
        yield return ($"Website: {ReportExporter.Website}", BodySize, false);

        foreach (var group in items.GroupBy(item => item.Category, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return (string.Empty, BodySize, false);
            yield return (group.Key, HeadingSize, true);
            foreach (var item in group)
            {
                yield return (string.IsNullOrWhiteSpace(item.Value) ? item.Name : $"{item.Name}: {item.Value}", BodySize, false);
            }
        }
    }

    private static void WritePart(ZipArchive archive, string name, XElement root)
    {
        // Each part is one zip entry saved as an XML document with a standalone declaration.
        using var stream = archive.CreateEntry(name).Open();
        new XDocument(new XDeclaration("1.0", "utf-8", "yes"), root).Save(stream);
    }
}
