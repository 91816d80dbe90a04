/*
 * Turns a flat list of spec items (category, name and display-text value) plus optional live
 * sensor cards into a scored health summary, and can flatten that summary back into spec rows for
 * a support report. Analyze first runs the issue adders, which all append to one shared list that
 * is then merged by title and sorted. The health cards are then derived by matching words in those
 * issue titles, so issues must exist before cards. Upgrade advice is built separately from the
 * same specs and live histories. Every threshold works on numbers pulled out of display strings by
 * a single number pattern, so the wording and units of spec values decide the results.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RigCheck;

public static partial class DiagnosticEngine
{
    internal const string Website = "https://vendor-site.example/";

    /// <summary>
    /// Entry point that produces the whole summary. Inputs are enumerated once. The overall level
    /// is the worst issue level. The score is the average of the health-card scores, capped so it
    /// always falls inside the band that matches that level.
    /// </summary>
    public static DiagnosticSummary Analyze(
        IEnumerable<SpecItem> sourceSpecs,
        IEnumerable<LiveMetricCard>? liveMetricCards = null)
    {
        // Both inputs are materialized here so every builder below reads the same snapshot. A null
        // live-card sequence becomes an empty list, so later Any and FirstOrDefault calls never
        // see null.
        var specs = sourceSpecs.ToList();
        var liveCards = liveMetricCards?.ToList() ?? [];
        var issues = BuildIssues(specs, liveCards);
        // Must follow BuildIssues, because the cards classify the already-merged issues by the
        // words in their titles.
        var healthCards = BuildHealthCards(specs, liveCards, issues);
        var recommendations = BuildUpgradeRecommendations(specs, liveCards);
        // Each level is tested explicitly from worst to mildest. The result therefore does not
        // depend on the enum's numeric order, and with no issues at all it falls through to
        // Healthy.
        var level = issues.Any(issue => issue.Level == DiagnosticLevel.ActionRequired)
            ? DiagnosticLevel.ActionRequired
            : issues.Any(issue => issue.Level == DiagnosticLevel.Attention)
                ? DiagnosticLevel.Attention
                : issues.Any(issue => issue.Level == DiagnosticLevel.Information)
                    ? DiagnosticLevel.Information
                    : DiagnosticLevel.Healthy;
        // BuildHealthCards always returns five cards, so the average is taken over five scores.
        // Example with one Attention memory issue and no live temperature card: Cooling 90,
        // Storage 100, Memory 70, Scan confidence 100, Upgrade readiness 100 gives 460/5 = 92.
        var averageScore = healthCards.Count == 0
            ? 100
            : (int)Math.Round(healthCards.Average(card => card.Score), MidpointRounding.AwayFromZero);
        // Caps keep the number consistent with the status text. Continuing the example, the
        // Attention level caps 92 down to 79, while a Healthy run keeps its average unchanged.
        var finalScore = level switch
        {
            DiagnosticLevel.ActionRequired => Math.Min(averageScore, 49),
            DiagnosticLevel.Attention => Math.Min(averageScore, 79),
            DiagnosticLevel.Information => Math.Min(averageScore, 94),
            _ => averageScore
        };
        var status = level switch
        {
            DiagnosticLevel.ActionRequired => "Action required",
            DiagnosticLevel.Attention => "Attention needed",
            DiagnosticLevel.Information => "Healthy with limited information",
            _ => "Looking healthy"
        };
        var summary = level switch
        {
            DiagnosticLevel.ActionRequired => "RigCheck found a problem that should be dealt with soon. Start with the first item below.",
            DiagnosticLevel.Attention => "The computer is usable, but one or more items are worth checking.",
            DiagnosticLevel.Information => "No urgent problem was found, but some optional information was unavailable.",
            _ => "No urgent hardware-health problem was found in the available readings."
        };

        // The clamp only matters if a card score leaves 0–100. The five card scores come from a
        // fixed set of values in CreateHealthCard.
        return new DiagnosticSummary(status, summary, level, Math.Clamp(finalScore, 0, 100), healthCards, issues, recommendations);
    }

    /// <summary>
    /// Builds report rows in a fixed section order: PC Summary, Health Summary, Problems, Upgrade
    /// Advice, Live Session. The normalized source specs follow after them. The summary passed in
    /// is only read, and the live cards here come from this call's own argument.
    /// </summary>
    public static IReadOnlyList<SpecItem> CreateSupportReportItems(
        DiagnosticSummary summary,
        IEnumerable<SpecItem> specs,
        IEnumerable<LiveMetricCard>? liveMetricCards = null)
    {
        var source = specs.ToList();
        // Falls back through two spec names before using the name of the machine actually running
        // the report.
        var computerName = FindReportValue(source, "Computer", "Computer Name")
            ?? FindReportValue(source, "Computer", "Name")
            ?? Environment.MachineName;
        // Tries three category/name pairs in order. The first non-null value wins, and the literal
        // text is used only when none match.
        var operatingSystem = FindReportValue(source, "Operating System", "Name")
            ?? FindReportValue(source, "Windows", "Edition")
            ?? FindReportValue(source, "Operating System", "Caption")
            ?? "Windows PC";
        // The score row combines number and status text, for example "79/100 — Attention needed".
        // Its severity comes from the overall level through ToSeverity.
        List<SpecItem> results =
        [
            new SpecItem("PC Summary", "Computer", computerName),
            new SpecItem("PC Summary", "Operating system", operatingSystem),
            new SpecItem(
                "Health Summary",
                "RigCheck Score",
                $"{summary.OverallScore}/100 — {summary.OverallStatus}",
                Severity: ToSeverity(summary.OverallLevel)),
            new SpecItem(
                "Health Summary",
                "Plain-English summary",
                summary.OverallSummary,
                Severity: ToSeverity(summary.OverallLevel))
        ];
        foreach (var card in summary.HealthCards)
        {
            // One row per health card in the fixed card order, showing status, score and summary.
            results.Add(new SpecItem(
                "Health Summary",
                card.Name,
                $"{card.Status} ({card.Score}/100) — {card.Summary}",
                Severity: ToSeverity(card.Level)));
        }

        // An explicit row keeps the Problems section from disappearing when there are no issues.
        if (summary.Issues.Count == 0)
        {
            results.Add(new SpecItem(
                "Problems",
                "Result",
                "No urgent problems were found in the available readings.",
                Severity: SpecSeverity.Information));
        }
        else
        {
            foreach (var issue in summary.Issues)
            {
                // All fields of an issue are packed into one pipe-separated value, because a spec
                // row holds only a single value string.
                results.Add(new SpecItem(
                    "Problems",
                    issue.Title,
                    $"Priority: {issue.ActionPriority} | What it means: {issue.WhatItMeans} | Why it matters: {issue.WhyItMatters} | What to do: {issue.RecommendedAction} | Confidence: {issue.Confidence} | Evidence: {issue.Evidence}",
                    Severity: ToSeverity(issue.Level)));
            }
        }

        foreach (var recommendation in summary.UpgradeRecommendations)
        {
            // Only active recommendations are raised to Warning. Advice that says no purchase is
            // needed stays at Information.
            results.Add(new SpecItem(
                "Upgrade Advice",
                recommendation.Title,
                $"{recommendation.Recommendation} | Evidence: {recommendation.Evidence} | Expected benefit: {recommendation.ExpectedBenefit} | Confidence: {recommendation.Confidence}",
                Severity: recommendation.IsRecommended ? SpecSeverity.Warning : SpecSeverity.Information));
        }

        // A null argument iterates as empty, so the Live Session section is simply left out.
        foreach (var metric in liveMetricCards ?? [])
        {
            results.Add(new SpecItem(
                "Live Session",
                metric.Label,
                $"Current: {metric.DisplayValue} | {metric.RangeText} | {metric.Detail}",
                Severity: SpecSeverity.Information));
        }

        // Only the generated rows are filtered for blank values. The normalized source specs are
        // appended after them as they are.
        return results.Where(item => !string.IsNullOrWhiteSpace(item.Value))
            .Concat(SystemInfoService.NormalizeSpecs(source))
            .ToArray();
    }

    /// <summary>
    /// Returns the value of the first spec whose category and name match, ignoring case, or null
    /// when nothing matches.
    /// </summary>
    private static string? FindReportValue(IEnumerable<SpecItem> specs, string category, string name) =>
        specs.FirstOrDefault(spec =>
            spec.Category.Equals(category, StringComparison.OrdinalIgnoreCase)
            && spec.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>
    /// Collects every issue from the adders, then collapses issues that share a title, ignoring
    /// case. Example: two drives at 12% and 14% free both add "A drive is low on free space" and
    /// become a single issue whose evidence lists both drives.
    /// </summary>
    private static IReadOnlyList<DiagnosticIssue> BuildIssues(IReadOnlyList<SpecItem> specs, IReadOnlyList<LiveMetricCard> liveCards)
    {
        var issues = new List<DiagnosticIssue>();
        // The adders each append to the same list. Their order becomes the tie-break order inside
        // a title group, because OrderByDescending is stable.
        AddProviderIssues(specs, issues);
        AddStorageIssues(specs, issues);
        AddCapacityIssues(specs, issues);
        AddMemoryIssues(specs, issues);
        AddLiveTemperatureIssues(liveCards, issues);
        return issues
            .GroupBy(issue => issue.Title, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // Keeps the highest-level issue of the group; when levels are equal, the
                // earliest-added one is kept. Its text, actions and confidence are used for the
                // merged entry.
                var selected = group.OrderByDescending(issue => issue.Level).First();
                var evidence = group.Select(issue => issue.Evidence)
                    .Where(text => !string.IsNullOrWhiteSpace(text))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Evidence is rewritten only when the group has more than one distinct non-blank
                // evidence string. A single or duplicate evidence value leaves the selected issue
                // untouched.
                return evidence.Count > 1
                    ? selected with { Evidence = string.Join("; ", evidence) }
                    : selected;
            })
            .OrderByDescending(issue => issue.Level)
            .ThenBy(issue => issue.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds five cards in a fixed order. Each card's issues are chosen by keywords in the merged
    /// issue titles, so renaming an issue title can move it to a different card or drop it from
    /// every card.
    /// </summary>
    private static IReadOnlyList<HealthCard> BuildHealthCards(
        IReadOnlyList<SpecItem> specs,
        IReadOnlyList<LiveMetricCard> liveCards,
        IReadOnlyList<DiagnosticIssue> issues)
    {
        // One issue can land on more than one card. "A storage drive is overheating" matches
        // "overheating" here and "storage" below, so it lowers both Cooling and Storage.
        var temperatureIssues = issues.Where(issue =>
                issue.Title.Contains("temperature", StringComparison.OrdinalIgnoreCase)
                || issue.Title.Contains("overheating", StringComparison.OrdinalIgnoreCase)
                || issue.Title.Contains("running hot", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var storageIssues = issues.Where(issue => issue.Title.Contains("storage", StringComparison.OrdinalIgnoreCase)
                || issue.Title.Contains("drive", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var memoryIssues = issues.Where(issue => issue.Title.Contains("memory", StringComparison.OrdinalIgnoreCase)).ToList();
        // Both provider issue titles contain "hardware", so either one reaches this card. Any
        // other title that happens to contain "hardware" or "details" would be counted here as
        // well.
        var providerIssues = issues.Where(issue =>
                issue.Title.Contains("hardware", StringComparison.OrdinalIgnoreCase)
                || issue.Title.Contains("details", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // hasEvidence only decides between Healthy and Limited information when a card has no
        // related issues. Related issues always set the level themselves.
        return
        [
            CreateHealthCard(
                "Cooling",
                temperatureIssues,
                hasEvidence: liveCards.Any(card => card.CurrentValue is not null && card.Key.Contains("temperature", StringComparison.OrdinalIgnoreCase)),
                healthySummary: "Temperatures are within the configured guidance levels.",
                unavailableSummary: "No supported live temperature reading is currently available; cooling was not assessed."),
            CreateHealthCard(
                "Storage",
                storageIssues,
                hasEvidence: specs.Any(spec => spec.Category.Equals("Storage Health", StringComparison.OrdinalIgnoreCase)
                    || spec.Category.Equals("Storage", StringComparison.OrdinalIgnoreCase)
                    || spec.Category.Equals("Drives", StringComparison.OrdinalIgnoreCase)),
                healthySummary: "No urgent storage-health warning was found.",
                unavailableSummary: "Storage information was not exposed by this system; storage health was not assessed."),
            CreateHealthCard(
                "Memory",
                memoryIssues,
                hasEvidence: specs.Any(spec => spec.Category.Equals("Memory", StringComparison.OrdinalIgnoreCase)
                    || spec.Category.Equals("Computer", StringComparison.OrdinalIgnoreCase)
                    && spec.Name.Equals("Total Physical Memory", StringComparison.OrdinalIgnoreCase)),
                healthySummary: "The scan did not find a current memory-pressure warning.",
                unavailableSummary: "Memory information was not exposed by this system; memory health was not assessed."),
            CreateHealthCard(
                "Scan confidence",
                providerIssues,
                hasEvidence: specs.Count > 0,
                healthySummary: providerIssues.Count == 0 ? "The main hardware providers completed without a reported error." : "Some optional or required data was unavailable.",
                unavailableSummary: "The scan did not return enough information to assess confidence."),
            CreateHealthCard(
                "Upgrade readiness",
                [],
                hasEvidence: specs.Count > 0,
                healthySummary: BuildUpgradeReadinessSummary(specs),
                unavailableSummary: "Upgrade readiness could not be assessed because hardware information was unavailable.")
        ];
    }

    /// <summary>
    /// Derives one card from its related issues. The card level is the worst related level; with no
    /// issues it is Healthy when evidence exists and Information when it does not. Score and status
    /// follow directly from that level.
    /// </summary>
    private static HealthCard CreateHealthCard(
        string name,
        IReadOnlyList<DiagnosticIssue> relatedIssues,
        bool hasEvidence,
        string healthySummary,
        string unavailableSummary)
    {
        var level = relatedIssues.Any(issue => issue.Level == DiagnosticLevel.ActionRequired)
            ? DiagnosticLevel.ActionRequired
            : relatedIssues.Any(issue => issue.Level == DiagnosticLevel.Attention)
                ? DiagnosticLevel.Attention
                : relatedIssues.Any(issue => issue.Level == DiagnosticLevel.Information)
                    ? DiagnosticLevel.Information
                    : hasEvidence ? DiagnosticLevel.Healthy : DiagnosticLevel.Information;
        // Fixed scores per level. These are the only values that feed the overall average in
        // Analyze.
        var score = level switch
        {
            DiagnosticLevel.ActionRequired => 35,
            DiagnosticLevel.Attention => 70,
            DiagnosticLevel.Information => 90,
            _ => 100
        };
        var status = level switch
        {
            DiagnosticLevel.ActionRequired => "Action required",
            DiagnosticLevel.Attention => "Check recommended",
            DiagnosticLevel.Information => "Limited information",
            _ => "Healthy"
        };
        // When related issues exist, at least one has the chosen level, so the summary is that
        // issue's explanation. Because issues arrive sorted, this is the first such title
        // alphabetically. The two fallback texts are used only for issue-free cards.
        var summary = relatedIssues.FirstOrDefault(issue => issue.Level == level)?.WhatItMeans
            ?? (hasEvidence ? healthySummary : unavailableSummary);
        return new HealthCard(name, status, summary, level, score);
    }

    /// <summary>
    /// Healthy and Information both map to Information, so report rows only show Warning or Error
    /// for Attention and ActionRequired.
    /// </summary>
    private static SpecSeverity ToSeverity(DiagnosticLevel level) => level switch
    {
        DiagnosticLevel.Attention => SpecSeverity.Warning,
        DiagnosticLevel.ActionRequired => SpecSeverity.Error,
        _ => SpecSeverity.Information
    };

    /// <summary>
    /// Returns installed memory in GB, or null when no spec holds a number. isUsableOnly is set
    /// only when the Installed RAM spec is missing and the Total Physical Memory fallback was
    /// found.
    /// </summary>
    private static double? ReadTotalMemoryGb(IReadOnlyList<SpecItem> specs, out bool isUsableOnly)
    {
        isUsableOnly = false;
        var value = specs.FirstOrDefault(spec => spec.Category.Equals("Memory", StringComparison.OrdinalIgnoreCase)
                && spec.Name.Equals("Installed RAM", StringComparison.OrdinalIgnoreCase))?.Value;
        if (value is null)
        {
            value = specs.FirstOrDefault(spec => spec.Category.Equals("Computer", StringComparison.OrdinalIgnoreCase)
                    && spec.Name.Equals("Total Physical Memory", StringComparison.OrdinalIgnoreCase))?.Value;
            isUsableOnly = value is not null;
        }

        // The unit is taken from the text, with TB checked before MB, and anything else is read as
        // GB. Example: "8192 MB" gives 8192 / 1024 = 8, "1 TB" gives 1024, and "15.8 GB" gives
        // 15.8.
        return value is not null && TryReadNumber(value, out var memory)
            ? value.Contains("TB", StringComparison.OrdinalIgnoreCase)
                ? memory * 1024
                : value.Contains("MB", StringComparison.OrdinalIgnoreCase)
                    ? memory / 1024
                    : memory
            : null;
    }

    /// <summary>
    /// Reads the first number in the matching value. No percent sign or 0–100 range is required.
    /// </summary>
    private static double? ReadSpecPercentage(IReadOnlyList<SpecItem> specs, string category, string name)
    {
        var value = specs.FirstOrDefault(spec => spec.Category.Equals(category, StringComparison.OrdinalIgnoreCase)
            && spec.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;
        return value is not null && TryReadPercentage(value, out var percentage) ? percentage : null;
    }

    /// <summary>
    /// Rounds the first number in the value to an int with Math.Round's default midpoint-to-even
    /// rule, so 2.5 becomes 2. Returns null when the spec is missing or holds no number.
    /// </summary>
    private static int? ReadSpecNumber(IReadOnlyList<SpecItem> specs, string category, string name)
    {
        var value = specs.FirstOrDefault(spec => spec.Category.Equals(category, StringComparison.OrdinalIgnoreCase)
            && spec.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;
        return value is not null && TryReadNumber(value, out var number) ? (int)Math.Round(number) : null;
    }

    /// <summary>
    /// Uses only the first card with the key (ignoring case). A missing card or an empty history
    /// counts as an average of 0, which can never pass the upgrade "busy" thresholds.
    /// </summary>
    private static double GetHistoryAverage(IReadOnlyList<LiveMetricCard> cards, string key)
    {
        var card = cards.FirstOrDefault(item => item.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        return card is { History.Count: > 0 } ? card.History.Average() : 0;
    }

    /// <summary>
    /// Exists only as a name for intent. It parses exactly like TryReadNumber.
    /// </summary>
    private static bool TryReadPercentage(string value, out double result) => TryReadNumber(value, out result);

    /// <summary>
    /// Parses only the first number found in the text, accepting a comma as the decimal mark: "12,5
    /// %" gives 12.5. On failure the result stays 0 and false is returned.
    /// </summary>
    private static bool TryReadNumber(string value, out double result)
    {
        result = 0;
        var match = NumberRegex().Match(value);
        return match.Success && double.TryParse(
            match.Value.Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out result);
    }

    /// <summary>
    /// Lazily yields every parseable number in the text, so callers can test all of them. Example:
    /// "Read: 0, Write: 3" yields 0 and then 3.
    /// </summary>
    private static IEnumerable<double> ExtractNumbers(string value)
    {
        foreach (Match match in NumberRegex().Matches(value))
        {
            if (double.TryParse(match.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                yield return number;
            }
        }
    }

    /// <summary>
    /// Optional minus sign, digits, and at most one fractional part after a dot or comma. Exponents
    /// and thousands groups are not part of a match.
    /// </summary>
    [GeneratedRegex(@"-?\d+(?:[.,]\d+)?", RegexOptions.CultureInvariant)]
    private static partial Regex NumberRegex();

    /// <summary>
    /// Checks specs whose severity is Error or Warning and that mention "Provider" in the name or
    /// "provider" in the value, ignoring case. Errors produce one Attention issue; warnings produce
    /// one Information issue.
    /// </summary>
    private static void AddProviderIssues(IReadOnlyList<SpecItem> specs, List<DiagnosticIssue> issues)
    {
        var errors = specs.Where(spec =>
            spec.Severity == SpecSeverity.Error
            && (spec.Name.Contains("Provider", StringComparison.OrdinalIgnoreCase)
                || spec.Value.Contains("provider", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var warnings = specs.Where(spec =>
            spec.Severity == SpecSeverity.Warning
            && (spec.Name.Contains("Provider", StringComparison.OrdinalIgnoreCase)
                || spec.Value.Contains("provider", StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // The early return means that when any provider error exists, the warnings are not
        // reported at all.
        if (errors.Count > 0)
        {
            issues.Add(new DiagnosticIssue(
                "Some hardware checks could not be completed",
                "Windows did not return all of the information RigCheck requested, so the health result is less complete than normal.",
                "Run RigCheck as administrator and scan again. If the same section still fails, repair Windows Management Instrumentation before relying on that result.",
                DiagnosticLevel.Attention,
                DiagnosticConfidence.High,
                string.Join("; ", errors.Select(item => item.Category + ": " + item.Value).Distinct(StringComparer.OrdinalIgnoreCase)),
                "One or more data providers returned an error."));
            return;
        }

        if (warnings.Count > 0)
        {
            issues.Add(new DiagnosticIssue(
                "Some optional hardware details are unavailable",
                "The main scan completed, but Windows or the hardware did not expose every optional value.",
                "No immediate action is required. Run as administrator if you need the missing technical details.",
                DiagnosticLevel.Information,
                DiagnosticConfidence.High,
                string.Join("; ", warnings.Select(item => item.Category + ": " + item.Value).Distinct(StringComparer.OrdinalIgnoreCase)),
                ""));
        }
    }

    /// <summary>
    /// Each Storage Health item is checked against every rule on its own. Drives reuse the same
    /// titles, so findings for several drives merge later in BuildIssues.
    /// </summary>
    private static void AddStorageIssues(IReadOnlyList<SpecItem> specs, List<DiagnosticIssue> issues)
    {
        foreach (var item in specs.Where(spec => spec.Category.Equals("Storage Health", StringComparison.OrdinalIgnoreCase)))
        {
            if (item.Name.EndsWith("Estimated Life Remaining", StringComparison.OrdinalIgnoreCase)
                && TryReadPercentage(item.Value, out var remainingLife))
            {
                // Bands: at or below 5% remaining is ActionRequired, above 5% up to 20% is
                // Attention, and above 20% adds nothing. Example: "12%" gives Attention.
                if (remainingLife <= 5)
                {
                    issues.Add(new DiagnosticIssue(
                        "A storage drive is near its estimated wear limit",
                        "The drive reports very little of its rated write life remaining. It may continue working, but the risk of failure is now more important.",
                        "Back up important files now and plan to replace the drive.",
                        DiagnosticLevel.ActionRequired,
                        DiagnosticConfidence.High,
                        item.Name + ": " + item.Value));
                }
                else if (remainingLife <= 20)
                {
                    issues.Add(new DiagnosticIssue(
                        "A storage drive is becoming worn",
                        "The drive has used most of its estimated write endurance.",
                        "Keep a current backup and plan a replacement before the remaining-life figure becomes very low.",
                        DiagnosticLevel.Attention,
                        DiagnosticConfidence.High,
                        item.Name + ": " + item.Value));
                }
            }

            // Names containing "Supported" are skipped even when they end in "Temperature". The
            // first number is read as degrees: 70 and above is ActionRequired, 60 up to below 70
            // is Attention.
            if (item.Name.EndsWith("Temperature", StringComparison.OrdinalIgnoreCase)
                && !item.Name.Contains("Supported", StringComparison.OrdinalIgnoreCase)
                && TryReadNumber(item.Value, out var temperature))
            {
                if (temperature >= 70)
                {
                    issues.Add(new DiagnosticIssue(
                        "A storage drive is overheating",
                        "Sustained high drive temperatures can shorten drive life and may cause performance or stability problems.",
                        "Stop heavy disk activity, check airflow around the drive and make sure nearby fans and vents are clear.",
                        DiagnosticLevel.ActionRequired,
                        DiagnosticConfidence.High,
                        item.Name + ": " + item.Value));
                }
                else if (temperature >= 60)
                {
                    issues.Add(new DiagnosticIssue(
                        "A storage drive is running hot",
                        "The drive temperature is above the comfortable range for most desktop storage.",
                        "Check case airflow and watch whether the temperature remains high during normal use.",
                        DiagnosticLevel.Attention,
                        DiagnosticConfidence.Medium,
                        item.Name + ": " + item.Value));
                }
            }

            // Fires if any number in the value is above zero, not just the first. Example: "Read:
            // 0, Write: 2" triggers it.
            if (item.Name.EndsWith("Uncorrected Errors", StringComparison.OrdinalIgnoreCase)
                && ExtractNumbers(item.Value).Any(number => number > 0))
            {
                issues.Add(new DiagnosticIssue(
                    "A storage drive reported uncorrected errors",
                    "The drive encountered data errors it could not correct itself. This can indicate a developing drive, cable or controller problem.",
                    "Back up important data immediately, then check the drive connection and run the manufacturer's diagnostic test.",
                    DiagnosticLevel.ActionRequired,
                    DiagnosticConfidence.High,
                    item.Name + ": " + item.Value));
            }

            // Any number above 10000 triggers it. The issue text calls that more than ten seconds,
            // which treats the value as milliseconds.
            if (item.Name.EndsWith("Maximum Latency", StringComparison.OrdinalIgnoreCase)
                && ExtractNumbers(item.Value).Any(number => number > 10000))
            {
                issues.Add(new DiagnosticIssue(
                    "A storage request took unusually long",
                    "The drive or storage controller recorded a request lasting more than ten seconds.",
                    "Check the drive health, cables and controller drivers. Repeat the scan to see whether the delay returns.",
                    DiagnosticLevel.Attention,
                    DiagnosticConfidence.Medium,
                    item.Name + ": " + item.Value));
            }

            // This rule relies on the severity the spec source already assigned, not on parsing
            // the value text.
            if (item.Severity == SpecSeverity.Error && item.Name.EndsWith("Health Summary", StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(new DiagnosticIssue(
                    "Windows reports an unhealthy storage device",
                    "The Windows storage provider has marked a physical drive as unhealthy.",
                    "Back up important files now and confirm the result with the drive manufacturer's diagnostic tool.",
                    DiagnosticLevel.ActionRequired,
                    DiagnosticConfidence.High,
                    item.Name + ": " + item.Value));
            }
        }
    }

    /// <summary>
    /// One check per Drives entry whose name ends in "Free Space". At or below 5% is ActionRequired
    /// and above 5% up to 15% is Attention. Entries without a number are skipped.
    /// </summary>
    private static void AddCapacityIssues(IReadOnlyList<SpecItem> specs, List<DiagnosticIssue> issues)
    {
        foreach (var item in specs.Where(spec => spec.Category.Equals("Drives", StringComparison.OrdinalIgnoreCase)
                && spec.Name.EndsWith("Free Space", StringComparison.OrdinalIgnoreCase)))
        {
            if (!TryReadPercentage(item.Value, out var percentage))
            {
                continue;
            }

            if (percentage <= 5)
            {
                issues.Add(new DiagnosticIssue(
                    "A drive is almost full",
                    "Windows and applications may become slow or fail to update when a drive has almost no free space.",
                    "Remove or move unneeded files now. Aim to keep at least 10–15% of the drive free.",
                    DiagnosticLevel.ActionRequired,
                    DiagnosticConfidence.High,
                    item.Name + ": " + item.Value));
            }
            else if (percentage <= 15)
            {
                issues.Add(new DiagnosticIssue(
                    "A drive is low on free space",
                    "Low free space can reduce update reliability and may reduce SSD performance.",
                    "Remove or move files before the drive falls below 10% free space.",
                    DiagnosticLevel.Attention,
                    DiagnosticConfidence.High,
                    item.Name + ": " + item.Value));
            }
        }
    }

    /// <summary>
    /// Only the first Memory Use at Scan spec is read. At 90 or above it adds a single Attention
    /// issue, and nothing is added below that.
    /// </summary>
    private static void AddMemoryIssues(IReadOnlyList<SpecItem> specs, List<DiagnosticIssue> issues)
    {
        var use = specs.FirstOrDefault(spec =>
            spec.Category.Equals("Memory", StringComparison.OrdinalIgnoreCase)
            && spec.Name.Equals("Memory Use at Scan", StringComparison.OrdinalIgnoreCase));
        if (use is not null
            && TryReadPercentage(use.Value, out var value)
            && value >= 90)
        {
            issues.Add(new DiagnosticIssue(
                "Memory use is very high",
                "The computer had little free memory when the scan ran, which can cause pauses as Windows moves data to disk.",
                "Close unused applications and scan again. Consider more memory only if usage regularly remains above 85–90% during your normal work.",
                DiagnosticLevel.Attention,
                DiagnosticConfidence.Medium,
                "Memory use at scan: " + use.Value));
        }
    }

    /// <summary>
    /// Only the exact keys cpu-temperature and gpu-temperature are used; this match is
    /// case-sensitive, unlike the key lookups elsewhere. The session maximum is judged, not the
    /// current value, and sensors without a maximum are skipped.
    /// </summary>
    private static void AddLiveTemperatureIssues(IReadOnlyList<LiveMetricCard> liveCards, List<DiagnosticIssue> issues)
    {
        foreach (var sensor in liveCards.Where(card => card.Key is "cpu-temperature" or "gpu-temperature"))
        {
            if (sensor.MaximumValue is null)
            {
                continue;
            }

            var isCpu = sensor.Key == "cpu-temperature";
            var label = isCpu ? "CPU" : "GPU";
            // Thresholds differ per component: CPU is Attention from 90 °C and ActionRequired from
            // 100 °C, GPU from 88 °C and 95 °C. Example: a GPU maximum of 92 gives "The GPU is
            // running hot".
            var attention = isCpu ? 90d : 88d;
            var action = isCpu ? 100d : 95d;
            if (sensor.MaximumValue.Value >= action)
            {
                issues.Add(new DiagnosticIssue(
                    "The " + label + " reached a very high temperature",
                    "The component may reduce its speed or become unstable to protect itself.",
                    "Stop the heavy workload and check fans, dust, cooler mounting and case airflow.",
                    DiagnosticLevel.ActionRequired,
                    DiagnosticConfidence.High,
                    "Session maximum: " + sensor.MaximumValue.Value.ToString("0.#", CultureInfo.CurrentCulture) + " °C"));
            }
            else if (sensor.MaximumValue.Value >= attention)
            {
                issues.Add(new DiagnosticIssue(
                    "The " + label + " is running hot",
                    "The temperature is high enough to reduce available cooling headroom.",
                    "Watch the temperature during a longer workload and check cooling if it remains this high.",
                    DiagnosticLevel.Attention,
                    DiagnosticConfidence.Medium,
                    "Session maximum: " + sensor.MaximumValue.Value.ToString("0.#", CultureInfo.CurrentCulture) + " °C"));
            }
        }
    }

    /// <summary>
    /// Always returns exactly three recommendations in order: memory, storage, then CPU and
    /// graphics. Each block ends in an else branch that adds a not-recommended entry.
    /// </summary>
    private static IReadOnlyList<UpgradeRecommendation> BuildUpgradeRecommendations(
        IReadOnlyList<SpecItem> specs,
        IReadOnlyList<LiveMetricCard> liveCards)
    {
        var recommendations = new List<UpgradeRecommendation>();
        var memory = ReadTotalMemoryGb(specs, out var memoryIsUsableOnly);
        var memoryUse = ReadSpecPercentage(specs, "Memory", "Memory Use at Scan");
        var memoryModules = ReadSpecNumber(specs, "Memory", "Installed Modules");
        var memorySlots = ReadSpecNumber(specs, "Memory", "Memory Slots");
        // Usable memory reads lower than installed memory, so the bar drops to 15 when only the
        // fallback spec was found. Example: 16 GB installed showing "15.8 GB" usable is not below
        // 15, so no capacity advice is given.
        var recommendedMemory = memoryIsUsableOnly ? 15.0 : 16.0;

        // Only the first matching branch applies: low capacity, then high use on 32 GB or less,
        // then a single module with two or more slots. The > 0 pattern excludes both null and zero
        // readings.
        if (memory is > 0 && memory < recommendedMemory)
        {
            recommendations.Add(new UpgradeRecommendation(
                "Memory capacity",
                "Your PC has less than 16 GB of RAM. Consider adding memory if you often use many apps, browser tabs, games, or creative programs at the same time.",
                "We found about " + memory.Value.ToString("0.#", CultureInfo.CurrentCulture) + " GB of RAM installed.",
                "The PC should pause less when several programs are open.",
                DiagnosticConfidence.High));
        }
        else if (memoryUse is >= 85 && memory is > 0 and <= 32)
        {
            recommendations.Add(new UpgradeRecommendation(
                "Memory capacity",
                "Your RAM was nearly full. Check again while doing the task that feels slow; if it stays high, adding RAM may help.",
                "RAM use reached " + memoryUse.Value.ToString("0.#", CultureInfo.CurrentCulture) + "% with about " + memory.Value.ToString("0.#", CultureInfo.CurrentCulture) + " GB installed.",
                "Apps may switch less often to slower disk storage, making multitasking feel smoother.",
                DiagnosticConfidence.Medium));
        }
        else if (memoryModules == 1 && memorySlots >= 2)
        {
            // Reached only when the capacity and pressure branches did not fire. memorySlots is
            // non-null here because a null value fails the >= 2 test.
            recommendations.Add(new UpgradeRecommendation(
                "Memory configuration",
                "Only one RAM stick is installed. If your PC supports it, adding a matching stick can let the memory work as a pair.",
                "We found one RAM stick and " + memorySlots.Value.ToString(CultureInfo.CurrentCulture) + " memory slots.",
                "Some apps and built-in graphics may run more smoothly. Check the RAM type and speed before buying.",
                DiagnosticConfidence.Medium));
        }
        else
        {
            recommendations.Add(new UpgradeRecommendation(
                "Memory",
                "Your memory looks sufficient for this scan. Keep it unless your usual apps still feel slow.",
                memory is null ? "The installed capacity could not be confirmed." : "Installed memory is approximately " + memory.Value.ToString("0.#", CultureInfo.CurrentCulture) + " GB and no sustained pressure was confirmed.",
                "You probably do not need to spend money on RAM right now.",
                DiagnosticConfidence.Medium,
                IsRecommended: false));
        }

        // Lowest percentage across all parseable Free Space entries. Min over nullable values
        // returns null when no entry parsed, which the else branch reports as "could not measure".
        var lowestFreeSpace = specs
            .Where(spec => spec.Category.Equals("Drives", StringComparison.OrdinalIgnoreCase)
                && spec.Name.EndsWith("Free Space", StringComparison.OrdinalIgnoreCase))
            .Select(spec => TryReadPercentage(spec.Value, out var value) ? value : (double?)null)
            .Where(value => value is not null)
            .Min();

        // Uses the same 15% bound as the Attention free-space issue, so the advice and the issue
        // appear together.
        if (lowestFreeSpace is <= 15)
        {
            recommendations.Add(new UpgradeRecommendation(
                "Storage capacity",
                "A drive is nearly full. Delete or move files first; consider a larger drive only if it fills up again.",
                "The drive with the least free space has " + lowestFreeSpace.Value.ToString("0.#", CultureInfo.CurrentCulture) + "% available.",
                "Windows and your apps will have room for updates and temporary files.",
                DiagnosticConfidence.High));
        }
        else
        {
            recommendations.Add(new UpgradeRecommendation(
                "Storage capacity",
                "Your drives have enough free space. You do not need a larger drive based on this scan.",
                lowestFreeSpace is null ? "RigCheck could not measure free space on a drive, so it cannot give storage buying advice yet." : "All measured drives have more than " + lowestFreeSpace.Value.ToString("0.#", CultureInfo.CurrentCulture) + "% free space.",
                "You probably do not need to spend money on storage right now.",
                DiagnosticConfidence.Medium,
                IsRecommended: false));
        }

        // Averages of each full history. A missing card gives 0, which blocks the branch that
        // needs that card to be busy.
        var cpuHistory = GetHistoryAverage(liveCards, "cpu-usage");
        var gpuHistory = GetHistoryAverage(liveCards, "gpu-usage");
        // The smaller of the two history lengths, so both CPU and GPU need at least six samples. A
        // missing card counts as zero samples.
        var availableSamples = new[] { "cpu-usage", "gpu-usage" }
            .Min(key => liveCards.FirstOrDefault(card => card.Key == key)?.History.Count ?? 0);

        // The CPU is treated as the limit only at an average of 90% or more while the GPU averages
        // below 80%. Example: 10 samples with CPU 93% and GPU 40% gives the processor advice.
        if (availableSamples >= 6 && cpuHistory >= 90 && gpuHistory < 80)
        {
            recommendations.Add(new UpgradeRecommendation(
                "Processor performance",
                "Your CPU stayed very busy while the graphics card had spare capacity. If this happens during a task that feels slow, a faster CPU may help.",
                $"The CPU averaged {cpuHistory:0.#}% use while the graphics card averaged {gpuHistory:0.#}% across {availableSamples} readings.",
                "Run the same demanding task again before buying so you can confirm the CPU is the cause.",
                DiagnosticConfidence.Medium));
        }
        else if (availableSamples >= 6 && gpuHistory >= 95 && cpuHistory < 80)
        {
            // The GPU side needs a higher average of 95%, with the CPU below 80%. Averages between
            // these bounds fall through to the no-purchase advice.
            recommendations.Add(new UpgradeRecommendation(
                "Graphics performance",
                "Your graphics card stayed very busy while the CPU had spare capacity. If games or 3D apps feel slow, a faster graphics card may help.",
                $"The graphics card averaged {gpuHistory:0.#}% use while the CPU averaged {cpuHistory:0.#}% across {availableSamples} readings.",
                "Check your power supply, case space, and connector requirements before buying a graphics card.",
                DiagnosticConfidence.Medium));
        }
        else
        {
            recommendations.Add(new UpgradeRecommendation(
                "CPU and graphics",
                "RigCheck has not seen enough of a demanding task to suggest replacing the CPU or graphics card.",
                availableSamples < 6
                    ? "Run the game or app that feels slow for at least 30 seconds, then scan again."
                    : $"The CPU averaged {cpuHistory:0.#}% and the graphics card {gpuHistory:0.#}%; neither was clearly holding the other back.",
                "This helps avoid an expensive upgrade based on a short or idle reading.",
                DiagnosticConfidence.High,
                IsRecommended: false));
        }

        return recommendations;
    }

    /// <summary>
    /// Summary text for the Upgrade readiness card. It needs both the slot count and the module
    /// count; if either is missing or has no number, the generic text is returned.
    /// </summary>
    private static string BuildUpgradeReadinessSummary(IReadOnlyList<SpecItem> specs)
    {
        var slots = ReadSpecNumber(specs, "Memory", "Memory Slots");
        var installed = ReadSpecNumber(specs, "Memory", "Installed Modules");
        if (slots is not null && installed is not null)
        {
            // Clamped at zero so a module count above the slot count reads as no free slot.
            // Example: 4 slots and 2 modules gives "2 RAM slot(s) appear to be free".
            var free = Math.Max(0, slots.Value - installed.Value);
            return free <= 0
                ? "No free RAM slot was detected. Check the exact PC model before planning a memory upgrade."
                : free.ToString(CultureInfo.CurrentCulture) + " RAM slot(s) appear to be free. Check your PC model before buying memory.";
        }

        return "See Technical details for compatibility information. Upgrade suggestions appear only when the scan finds a likely limit.";
    }
}
