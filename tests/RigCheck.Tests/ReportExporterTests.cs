/*
 * Exports a fixed set of spec items to each supported file type in a per-test temporary folder and
 * reads the files back to check their format. The items cover a plain value, a non-ASCII degree
 * sign, a value that looks like a spreadsheet formula and a sensitive computer name. Cancellation
 * is tested by cancelling before the export starts and expecting no file to be left behind.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace RigCheck.Tests;

public sealed class ReportExporterTests : IDisposable
{
    private static readonly SpecItem[] Items =
    [
        new SpecItem("CPU", "Name", "Ryzen 7 5800X"),
        new SpecItem("Storage Health", "Samsung SSD Temperature", "41 °C"),
        new SpecItem("Network", "Wi-Fi Note", "=HYPERLINK(\"x\")"),
        new SpecItem("Computer", "Computer Name", "OFFICE-PC", IsSensitive: true)
    ];

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes with its contents.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("rigcheck-export-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task PdfHoldsAPage()
    {
        var bytes = await File.ReadAllBytesAsync(await ExportAsync(".pdf"));

        // Latin-1 maps each byte to one character, so the binary PDF can be searched as text.
        var text = Encoding.Latin1.GetString(bytes);
        Assert.StartsWith("%PDF", text);
        Assert.Contains("/Type/Page/", text);
        // Only the PDF itself may remain in the folder.
        Assert.Single(Directory.GetFiles(_folder));
    }

    /// <summary>
    /// HTML writes the degree sign as a numeric entity; CSV quotes every field and adds the
    /// severity, here Information.
    /// </summary>
    [Theory]
    [InlineData(".html", "<th>Samsung SSD Temperature</th><td>41 &#176;C</td>")]
    [InlineData(".txt", "Samsung SSD Temperature: 41 °C")]
    [InlineData(".csv", "\"Storage Health\",\"Samsung SSD Temperature\",\"41 °C\",\"Information\"")]
    public async Task TextFormatsHoldTheTitleAndTheItems(string extension, string expectedItem)
    {
        var text = await File.ReadAllTextAsync(await ExportAsync(extension));

        Assert.DoesNotContain("%PDF", text);
        Assert.Contains(expectedItem, text);
        // CSV has a header row instead of the report title.
        Assert.Contains(extension == ".csv" ? "Category,Item,Value,Severity" : "Test Report", text);
        Assert.Contains("Ryzen 7 5800X", text);
    }

    [Fact]
    public async Task JsonHoldsTheItems()
    {
        var bytes = await File.ReadAllBytesAsync(await ExportAsync(".json"));

        using var document = JsonDocument.Parse(bytes);
        Assert.Equal(ReportExporter.ApplicationName, document.RootElement.GetProperty("application").GetString());
        var items = document.RootElement.GetProperty("items");
        Assert.Equal(Items.Length, items.GetArrayLength());
        Assert.Equal("Ryzen 7 5800X", items[0].GetProperty("value").GetString());
        Assert.Equal("information", items[0].GetProperty("severity").GetString());
    }

    [Fact]
    public async Task CsvProtectsAFormula()
    {
        var text = await File.ReadAllTextAsync(await ExportAsync(".csv"));

        // The formula value gets a leading apostrophe, and its inner quotes are doubled inside the
        // quoted field.
        Assert.Contains("\"'=HYPERLINK(\"\"x\"\")\"", text);
    }

    [Fact]
    public async Task CsvWritesANullValueAsEmpty()
    {
        var path = Path.Combine(_folder, "report.csv");
        // A null value, forced past the nullable checks, still yields an empty quoted field.
        await ReportExporter.ExportAsync([new SpecItem("Network", "Wi-Fi Note", null!)], path, new ExportOptions(false, "Test Report"), CancellationToken.None);

        Assert.Contains("\"Network\",\"Wi-Fi Note\",\"\",\"Information\"", await File.ReadAllTextAsync(path));
    }

    [Fact]
    public async Task RtfEscapesNonAsciiAndBraces()
    {
        var items = Items.Append(new SpecItem("Notes", "Path", @"{C:\Temp}"));
        var path = Path.Combine(_folder, "report.rtf");

        await ReportExporter.ExportAsync(items, path, new ExportOptions(false, "Test Report"), CancellationToken.None);

        // A byte-order mark before {\rtf1 makes word processors open the file as plain text.
        var text = Encoding.ASCII.GetString(await File.ReadAllBytesAsync(path));
        Assert.StartsWith(@"{\rtf1", text);
        Assert.Contains(@"Samsung SSD Temperature: 41 \u176?C", text);
        Assert.Contains(@"Path: \{C:\\Temp\}", text);
        Assert.True(text.All(char.IsAscii));
    }

    [Fact]
    public async Task DocxIsAWordPackageHoldingTheItems()
    {
        // A .docx file is a ZIP package; the test looks for the content-types and relationships
        // parts and reads the body from word/document.xml.
        using var archive = ZipFile.OpenRead(await ExportAsync(".docx"));

        Assert.NotNull(archive.GetEntry("[Content_Types].xml"));
        Assert.NotNull(archive.GetEntry("_rels/.rels"));
        using var reader = new StreamReader(archive.GetEntry("word/document.xml")!.Open());
        var document = await reader.ReadToEndAsync();
        Assert.Contains("Test Report", document);
        Assert.Contains("Name: Ryzen 7 5800X", document);
        Assert.Contains("Samsung SSD Temperature: 41 °C", document);
    }

    [Fact]
    public async Task RedactSensitiveReplacesSensitiveValues()
    {
        var path = Path.Combine(_folder, "report.txt");

        await ReportExporter.ExportAsync(Items, path, new ExportOptions(RedactSensitive: true, "Test Report"), CancellationToken.None);

        var text = await File.ReadAllTextAsync(path);
        // The sensitive value is replaced with [Redacted], while the other items keep their
        // values.
        Assert.Contains("Computer Name: [Redacted]", text);
        Assert.DoesNotContain("OFFICE-PC", text);
        Assert.Contains("Name: Ryzen 7 5800X", text);
    }

    [Theory]
    [InlineData(".pdf")]
    [InlineData(".docx")]
    [InlineData(".csv")]
    public async Task CancelledExportThrowsAndLeavesNoFile(string extension)
    {
        using var cancellation = new CancellationTokenSource();
        // The token is cancelled before the export begins.
        cancellation.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ReportExporter.ExportAsync(
            Items, Path.Combine(_folder, "report" + extension), new ExportOptions(false, "Test Report"), cancellation.Token));

        Assert.Empty(Directory.GetFiles(_folder));
    }

    private async Task<string> ExportAsync(string extension)
    {
        var path = Path.Combine(_folder, "report" + extension);
        await ReportExporter.ExportAsync(Items, path, new ExportOptions(false, "Test Report"), CancellationToken.None);
        return path;
    }
}
