/*
 * Tests the update check against a local HTTP listener and the rule that decides whether an
 * installed program counts as an older RigCheck. It also tests log rotation in AppLogger. The
 * update address is a static setting, so it is swapped for the test and restored afterwards. The
 * logger tests change an environment variable for the whole process and so run alone.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RigCheck.Tests;

public sealed class StartupTests
{
    [Fact]
    public async Task UpdateCheckReturnsOnlyANewerVersion()
    {
        // Binding to port 0 lets the system pick a free port, which is released again so
        // HttpListener can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var original = UpdateChecker.LatestVersionAddress;
        UpdateChecker.LatestVersionAddress = new Uri($"http://127.0.0.1:{port}/latest-version.txt");
        var current = UpdateChecker.CurrentVersion;
        try
        {
            var newer = new Version(current.Major, current.Minor, current.Build + 1);
            // The check starts before the server answers, so its request waits until AnswerAsync
            // handles it; the trailing line break shows the reply is trimmed.
            var newerCheck = UpdateChecker.CheckAsync(CancellationToken.None);
            await AnswerAsync(server, newer + "\r\n");
            Assert.Equal(newer, await newerCheck);

            var sameCheck = UpdateChecker.CheckAsync(CancellationToken.None);
            await AnswerAsync(server, current.ToString(3));
            Assert.Null(await sameCheck);
        }
        finally
        {
            UpdateChecker.LatestVersionAddress = original;
        }
    }

    [Theory]
    [InlineData("Zalbefen Studios", "Rig Check", "1.0.7", true)]
    [InlineData("Zalbefen Studios", "RigCheck", "1.0.7.9", true)]
    [InlineData("Zalbefen Studios", "RigCheck", "1.0.8", false)]
    [InlineData("Zalbefen Studios", "RigCheck Pro", "1.0.0", false)]
    [InlineData("Another Maker", "RigCheck", "1.0.0", false)]
    [InlineData("Zalbefen Studios", "RigCheck", "not a version", false)]
    public void LegacyInstallIsOnlyAnOlderRigCheck(string company, string product, string version, bool expected)
    {
        Assert.Equal(expected, LegacyInstallMigration.IsOlderRigCheck(company, product, version, new Version(1, 0, 8, 0)));
    }

    private static async Task AnswerAsync(HttpListener server, string body)
    {
        var context = await server.GetContextAsync();
        Assert.Equal("/latest-version.txt", context.Request.Url!.AbsolutePath);
        var bytes = Encoding.UTF8.GetBytes(body);
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }
}

/// <summary>
/// Parallel runs are turned off because these tests set a process-wide environment variable.
/// </summary>
[CollectionDefinition(nameof(AppLoggerTests), DisableParallelization = true)]
public sealed class AppLoggerCollection;

[Collection(nameof(AppLoggerTests))]
public sealed class AppLoggerTests : IDisposable
{
    private readonly string _dataHome = Directory.CreateTempSubdirectory("rigcheck-data-").FullName;
    private readonly string? _originalDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public AppLoggerTests()
    {
        // On Linux the local application data folder is XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _originalDataHome);
        Directory.Delete(_dataHome, true);
    }

    [Fact]
    public void ErrorIsWrittenAndAFullLogIsRotated()
    {
        var logs = Path.Combine(_dataHome, "RigCheck", "Logs");
        Directory.CreateDirectory(logs);
        var log = Path.Combine(logs, "rigcheck.log");
        // A log of one million characters is already full before the next entry is written.
        File.WriteAllText(log, new string('x', 1_000_000));

        AppLogger.Error("Export", new IOException("Disk\r\nfull"));

        Assert.Equal(1_000_000, new FileInfo(Path.Combine(logs, "rigcheck.previous.log")).Length);
        var line = Assert.Single(File.ReadAllLines(log));
        // The old log moves intact to the previous file, and the new log holds one line, with the
        // carriage return and the line feed each turned into a space.
        Assert.EndsWith("[ERROR] Export: IOException: Disk  full", line);
    }
}
