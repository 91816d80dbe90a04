using System.Net.Http;

namespace RigCheck;

internal static class UpdateChecker
{
    /// <summary>
    /// One shared client for the process; a server that stops answering fails the check after 15
    /// seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static Version CurrentVersion { get; } = typeof(UpdateChecker).Assembly.GetName().Version!;

    // The small text file on the website that holds the latest version number, such as "1.0.9".
    internal static Uri LatestVersionAddress { get; set; } = new("https://zalbefenstudios.example/Apps/rigcheck/latest-version.txt");

    public static async Task<Version?> CheckAsync(CancellationToken cancellationToken)
    {
        var text = await Http.GetStringAsync(LatestVersionAddress, cancellationToken);
        var latest = Version.Parse(text.Trim());
        // Null means equal or older, so only a strictly newer release is reported.
        return latest > CurrentVersion ? latest : null;
    }
}
