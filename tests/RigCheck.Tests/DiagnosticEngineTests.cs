/*
 * Feeds DiagnosticEngine.Analyze small spec lists and live metric cards, then checks the level,
 * status, score, issues, health cards and upgrade advice it derives. Most tests start from
 * HealthySpecs, which scores 100 with a normal CPU temperature. Each test then swaps or adds one
 * item, so a single rule decides the result. The last test checks that CreateSupportReportItems
 * lays its sections out in a fixed order ahead of the untouched specs.
 */
namespace RigCheck.Tests;

public sealed class DiagnosticEngineTests
{
    [Fact]
    public void NearlyFullDriveIsActionRequiredAndCapsTheScore()
    {
        // Only 4.9% free on the one drive is enough to make the whole scan action required, even
        // though everything else is healthy.
        var summary = DiagnosticEngine.Analyze(HealthySpecs("C: Free Space", "4.9% free (23.3 GB of 476.3 GB)"), [LiveCard("cpu-temperature", 55)]);

        Assert.Equal(DiagnosticLevel.ActionRequired, summary.OverallLevel);
        Assert.Equal("Action required", summary.OverallStatus);
        // One action-required issue brings the score to 49, the same figure the support report
        // later shows as 49/100.
        Assert.Equal(49, summary.OverallScore);
        Assert.Equal("A drive is almost full", summary.Issues[0].Title);
        Assert.Equal("Fix Now", summary.Issues[0].ActionPriority);
    }

    [Theory]
    [InlineData("Drives", "D: Free Space", "15% free (30 GB of 200 GB)", "A drive is low on free space", DiagnosticLevel.Attention)]
    [InlineData("Drives", "D: Free Space", "15.1% free (30.2 GB of 200 GB)", null, DiagnosticLevel.Healthy)]
    [InlineData("Storage Health", "NVMe Estimated Life Remaining", "20%", "A storage drive is becoming worn", DiagnosticLevel.Attention)]
    [InlineData("Storage Health", "NVMe Estimated Life Remaining", "5%", "A storage drive is near its estimated wear limit", DiagnosticLevel.ActionRequired)]
    [InlineData("Storage Health", "NVMe Temperature", "60 °C", "A storage drive is running hot", DiagnosticLevel.Attention)]
    [InlineData("Storage Health", "NVMe Temperature", "70 °C", "A storage drive is overheating", DiagnosticLevel.ActionRequired)]
    [InlineData("Storage Health", "NVMe Uncorrected Errors", "Read 0, Write 3", "A storage drive reported uncorrected errors", DiagnosticLevel.ActionRequired)]
    [InlineData("Memory", "Memory Use at Scan", "90%", "Memory use is very high", DiagnosticLevel.Attention)]
    [InlineData("Memory", "Memory Use at Scan", "89%", null, DiagnosticLevel.Healthy)]
    public void SpecThresholds(string category, string name, string value, string? expectedTitle, DiagnosticLevel expectedLevel)
    {
        // The healthy item with the same name is removed before the test item is added, so the D:
        // cases keep the healthy C: drive beside the new one. The pairs pin the edges: 15% free is
        // low but 15.1% is fine, and memory use of 90% counts while 89% does not.
        var specs = HealthySpecs().Where(spec => spec.Name != name).Append(new SpecItem(category, name, value));

        var summary = DiagnosticEngine.Analyze(specs, [LiveCard("cpu-temperature", 55)]);

        Assert.Equal(expectedLevel, summary.OverallLevel);
        Assert.Equal(expectedTitle, summary.Issues.SingleOrDefault()?.Title);
    }

    [Theory]
    [InlineData("cpu-temperature", 89.9, null, DiagnosticLevel.Healthy)]
    [InlineData("cpu-temperature", 90, "The CPU is running hot", DiagnosticLevel.Attention)]
    [InlineData("cpu-temperature", 100, "The CPU reached a very high temperature", DiagnosticLevel.ActionRequired)]
    [InlineData("gpu-temperature", 88, "The GPU is running hot", DiagnosticLevel.Attention)]
    [InlineData("gpu-temperature", 95, "The GPU reached a very high temperature", DiagnosticLevel.ActionRequired)]
    public void LiveTemperatureThresholdsUseTheSessionMaximum(string key, double maximum, string? expectedTitle, DiagnosticLevel expectedLevel)
    {
        var card = LiveCard(key, maximum);
        // A later reading of 50 °C leaves the card's maximum at the seeded value, and the level
        // still follows that maximum, so one hot moment in the session is enough; the CPU flags at
        // 90 but not at 89.9.
        card.Update(new LiveMetricReading(key, "CPU", "Temperature", 50, "°C", "", 100));

        var summary = DiagnosticEngine.Analyze(HealthySpecs(), [card]);

        Assert.Equal(expectedLevel, summary.OverallLevel);
        Assert.Equal(expectedTitle, summary.Issues.SingleOrDefault()?.Title);
        // The Cooling health card takes the same level as the overall result in every case here.
        var cooling = Assert.Single(summary.HealthCards, healthCard => healthCard.Name == "Cooling");
        Assert.Equal(expectedLevel, cooling.Level);
    }

    [Fact]
    public void CleanScanWithNormalCpuTemperatureLooksHealthy()
    {
        var summary = DiagnosticEngine.Analyze(HealthySpecs(), [LiveCard("cpu-temperature", 55)]);

        Assert.Equal("Looking healthy", summary.OverallStatus);
        Assert.Equal(100, summary.OverallScore);
        Assert.Empty(summary.Issues);
        Assert.All(summary.HealthCards, card => Assert.Equal(DiagnosticLevel.Healthy, card.Level));
        Assert.All(summary.UpgradeRecommendations, recommendation => Assert.False(recommendation.IsRecommended));
    }

    [Fact]
    public void WithoutLiveTemperatureCoolingIsNotAssessed()
    {
        // No live cards are passed, so no temperature is known. Cooling becomes Information rather
        // than Healthy, and the otherwise clean score drops from 100 to 98.
        var summary = DiagnosticEngine.Analyze(HealthySpecs());

        var cooling = Assert.Single(summary.HealthCards, card => card.Name == "Cooling");
        Assert.Equal(DiagnosticLevel.Information, cooling.Level);
        Assert.Equal(98, summary.OverallScore);
    }

    [Theory]
    [InlineData("Installed RAM", "8 GB", "4", "Memory capacity", true)]
    [InlineData("Installed RAM", "16 GB", "1", "Memory configuration", true)]
    [InlineData("Installed RAM", "16 GB", "2", "Memory", false)]
    public void MemoryUpgradeAdvice(string name, string value, string modules, string expectedTitle, bool expectedRecommended)
    {
        var specs = HealthySpecs()
            .Where(spec => spec.Name is not ("Installed RAM" or "Installed Modules"))
            .Append(new SpecItem("Memory", name, value))
            .Append(new SpecItem("Memory", "Installed Modules", modules));

        // The memory advice comes first in the list. 8 GB across four modules asks for more
        // capacity, 16 GB in one module points at the module layout, and 16 GB in two modules is
        // left alone.
        var advice = DiagnosticEngine.Analyze(specs).UpgradeRecommendations[0];

        Assert.Equal(expectedTitle, advice.Title);
        Assert.Equal(expectedRecommended, advice.IsRecommended);
    }

    [Fact]
    public void UsableMemoryJustUnderSixteenGigabytesIsNotTooLittle()
    {
        // Every Memory item is removed, leaving only a total physical memory of 15.9 GB, which
        // must not trigger a memory upgrade.
        var specs = HealthySpecs().Where(spec => spec.Category != "Memory")
            .Append(new SpecItem("Computer", "Total Physical Memory", "15.9 GB"));

        var advice = DiagnosticEngine.Analyze(specs).UpgradeRecommendations[0];

        Assert.False(advice.IsRecommended);
    }

    [Fact]
    public void LowFreeSpaceRecommendsStorageCapacity()
    {
        // At 12.5% free the storage advice is recommended and quotes the measured percentage in
        // its evidence.
        var advice = DiagnosticEngine.Analyze(HealthySpecs("C: Free Space", "12.5% free (59.6 GB of 476.3 GB)")).UpgradeRecommendations;

        var storage = Assert.Single(advice, recommendation => recommendation.Title == "Storage capacity");
        Assert.True(storage.IsRecommended);
        Assert.Contains("12.5%", storage.Evidence);
    }

    [Fact]
    public void SupportReportPutsTheHealthSummaryFirst()
    {
        var specs = HealthySpecs("C: Free Space", "4% free (19 GB of 476.3 GB)");
        var cards = new[] { LiveCard("cpu-temperature", 55) };
        var summary = DiagnosticEngine.Analyze(specs, cards);

        // The report is built from the summary of the same inputs. Distinct keeps first-seen
        // order, so the expected list checks the section order too.
        var report = DiagnosticEngine.CreateSupportReportItems(summary, specs, cards);

        Assert.Equal(
            ["PC Summary", "Health Summary", "Problems", "Upgrade Advice", "Live Session", "Operating System", "Computer", "Memory", "Drives"],
            report.Select(item => item.Category).Distinct());
        Assert.Equal(new SpecItem("PC Summary", "Computer", "OFFICE-PC"), report[0]);
        Assert.Equal(new SpecItem("PC Summary", "Operating system", "Windows 11 Pro"), report[1]);
        // The score line carries the 49 from the almost-full drive, with Error severity at this
        // action-required level.
        Assert.Equal(new SpecItem("Health Summary", "RigCheck Score", "49/100 — Action required", Severity: SpecSeverity.Error), report[2]);
        Assert.Contains(report, item => item.Category == "Problems" && item.Name == "A drive is almost full" && item.Value.StartsWith("Priority: Fix Now"));
        // The original specs close the report unchanged and in their own order.
        Assert.Equal(specs, report.TakeLast(specs.Count));
    }

    /// <summary>
    /// This baseline of seven items analyzes as healthy; the two parameters let a test replace the
    /// drive free-space item.
    /// </summary>
    private static List<SpecItem> HealthySpecs(string driveName = "C: Free Space", string driveValue = "40% free (190.5 GB of 476.3 GB)") =>
    [
        new SpecItem("Operating System", "Name", "Windows 11 Pro"),
        new SpecItem("Computer", "Computer Name", "OFFICE-PC", IsSensitive: true),
        new SpecItem("Memory", "Installed RAM", "32 GB"),
        new SpecItem("Memory", "Installed Modules", "2"),
        new SpecItem("Memory", "Memory Slots", "4"),
        new SpecItem("Memory", "Memory Use at Scan", "40%"),
        new SpecItem("Drives", driveName, driveValue)
    ];

    /// <summary>
    /// Creates a card under the given key and feeds it one reading, so that value is both its
    /// current value and its session maximum.
    /// </summary>
    private static LiveMetricCard LiveCard(string key, double value)
    {
        var card = new LiveMetricCard(key, "CPU", key);
        card.Update(new LiveMetricReading(key, "CPU", key, value, "°C", "Test sensor", 100));
        return card;
    }
}
