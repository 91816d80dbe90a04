/*
 * Runs a real scan on the test machine and checks the scan's normalizing and merging helpers. A
 * synchronous progress sink lets the reports be inspected in order. The scan test expects a mix of
 * working and failing providers on that machine and checks how DiagnosticEngine turns the failures
 * into issues.
 */
namespace RigCheck.Tests;

public sealed class ScanTests
{
    [Fact]
    public async Task ScanOnThisMachineReportsRealSectionsAndProviderErrors()
    {
        var reports = new List<ScanProgress>();
        using var service = new SystemInfoService();

        var specs = await service.ScanAsync(new SynchronousProgress(reports.Add), CancellationToken.None);

        var last = reports[^1];
        // The last progress report must show every step done at 100%.
        Assert.Equal(last.TotalSteps, last.CompletedSteps);
        Assert.Equal(100, last.Percentage);
        Assert.Contains(specs, spec => spec.Category == "Computer" && spec.Name == "Computer Name" && spec.Value == Environment.MachineName && spec.IsSensitive);
        var freeSpace = specs.Where(spec => spec.Category == "Drives" && spec.Name.EndsWith("Free Space")).ToList();
        Assert.NotEmpty(freeSpace);
        // Free space is a whole number or has one decimal, with either a dot or a comma as the
        // separator.
        Assert.All(freeSpace, spec => Assert.Matches(@"^\d+([.,]\d)?% free \(", spec.Value));
        Assert.Contains(specs, spec => spec.Category == "Network");
        Assert.Contains(specs, spec => spec.Category == "Runtime" && spec.Name == "Privileges" && spec.Value == "Standard User");
        // A failed CPU provider shows up as an Error item and an audio provider as a Warning. The
        // analysis below lists the CPU failure under incomplete checks and raises no
        // optional-details issue for the audio warning.
        Assert.Contains(specs, spec => spec.Category == "CPU" && spec.Name == "Win32_Processor Provider" && spec.Severity == SpecSeverity.Error);
        Assert.Contains(specs, spec => spec.Category == "Audio" && spec.Name.Contains("Provider") && spec.Severity == SpecSeverity.Warning);

        var summary = DiagnosticEngine.Analyze(specs);
        var issue = Assert.Single(summary.Issues, issue => issue.Title == "Some hardware checks could not be completed");
        Assert.Contains("CPU: ", issue.Evidence);
        Assert.DoesNotContain(summary.Issues, issue => issue.Title == "Some optional hardware details are unavailable");
    }

    [Fact]
    public async Task CancelledScanThrows()
    {
        using var service = new SystemInfoService();
        using var cancellation = new CancellationTokenSource();
        cancellation.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => service.ScanAsync(new SynchronousProgress(_ => { }), cancellation.Token));
    }

    [Fact]
    public void NormalizeSpecsTrimsDropsIncompleteAndExactRepeatsAndKeepsOrder()
    {
        // The first item trims to match the fourth, so the fourth is dropped. Items with an empty
        // or blank category or name are removed. The same item with a different severity stays,
        // because it is not an exact repeat.
        var normalized = SystemInfoService.NormalizeSpecs(
        [
            new SpecItem(" CPU ", " Name ", " Ryzen "),
            new SpecItem("", "Orphan", "value"),
            new SpecItem("Memory", "  ", "value"),
            new SpecItem("CPU", "Name", "Ryzen"),
            new SpecItem("CPU", "Name", "Ryzen", Severity: SpecSeverity.Warning),
            new SpecItem("Audio", "Device", "Speakers")
        ]);

        Assert.Equal(
        [
            new SpecItem("CPU", "Name", "Ryzen"),
            new SpecItem("CPU", "Name", "Ryzen", Severity: SpecSeverity.Warning),
            new SpecItem("Audio", "Device", "Speakers")
        ], normalized);
    }

    [Fact]
    public void DiskInfoMergeKeepsTheFirstNonEmptyValue()
    {
        var storageProvider = Disk(friendlyName: "Samsung SSD 980", mediaType: "SSD", size: "");
        var diskDrive = Disk(displayName: "SAMSUNG MZVL21T0", mediaType: "Fixed hard disk media", size: "931.5 GB");

        // Merge keeps the first disk's non-empty values and fills gaps from the second: the
        // friendly name wins the display name, SSD stays, and the empty size takes 931.5 GB.
        var merged = storageProvider.Merge(diskDrive);

        Assert.Equal("Samsung SSD 980", merged.DisplayName);
        Assert.Equal("SSD", merged.MediaType);
        Assert.Equal("931.5 GB", merged.Size);
    }

    private static DiskInfo Disk(string displayName = "", string friendlyName = "", string mediaType = "", string size = "") =>
        new(displayName, "", size, "", mediaType, "", "", "", "", "", "", "", "", "", "", "", friendlyName);

    // Progress<T> posts to the thread pool; this reports in order, on the scanning thread.
    private sealed class SynchronousProgress(Action<ScanProgress> report) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value) => report(value);
    }
}
