/*
 * Checks the live sensor snapshots from SystemInfoService on the test machine and the rolling
 * history kept by LiveMetricCard.
 */
namespace RigCheck.Tests;

public sealed class LiveSensorTests
{
    [Fact]
    public async Task SnapshotsReadCpuAndMemoryLoadAndStopAfterDispose()
    {
        var service = new SystemInfoService();
        service.GetLiveSensorSnapshot();
        // The first snapshot is thrown away, and the test waits 250 ms before taking the one it
        // checks.
        await Task.Delay(250);

        var snapshot = service.GetLiveSensorSnapshot();

        var metrics = snapshot.Metrics.ToDictionary(metric => metric.Key);
        Assert.Equal(["cpu-usage", "cpu-temperature", "gpu-usage", "gpu-temperature", "memory-usage", "drive-temperature"], metrics.Keys);
        Assert.InRange(metrics["cpu-usage"].Value!.Value, 0, 100);
        Assert.InRange(metrics["memory-usage"].Value!.Value, 0.1, 100);
        Assert.Equal("%", metrics["memory-usage"].Unit);
        // The test expects no GPU or drive temperature source here, so those metrics carry no
        // value and a detail starting with "No ".
        foreach (var key in new[] { "gpu-usage", "gpu-temperature", "drive-temperature" })
        {
            Assert.False(metrics[key].HasValue);
            Assert.StartsWith("No ", metrics[key].Detail);
        }

        service.Dispose();
        Assert.Throws<ObjectDisposedException>(() => service.GetLiveSensorSnapshot());
    }

    [Fact]
    public void LiveMetricCardKeepsRangeAndSixtyPointsAndResets()
    {
        var card = new LiveMetricCard("cpu-usage", "CPU", "Processor usage");

        for (var value = 1; value <= 70; value++)
        {
            card.Update(new LiveMetricReading("cpu-usage", "CPU", "Processor usage", value, "%", "Ryzen", 100));
        }

        card.Update(new LiveMetricReading("cpu-usage", "CPU", "Processor usage", null, "%", "No sensor", 100));

        // Seventy readings of 1 to 70 leave the last 60, so the history starts at 11. The null
        // reading shows Unavailable without entering the history or changing the 1 to 70 range.
        Assert.Equal(60, card.History.Count);
        Assert.Equal(11, card.History[0]);
        Assert.Equal("Unavailable", card.DisplayValue);
        Assert.Equal(1, card.MinimumValue);
        Assert.Equal(70, card.MaximumValue);

        card.ResetHistory();

        Assert.Empty(card.History);
        Assert.Equal("No session range yet", card.RangeText);
    }
}
