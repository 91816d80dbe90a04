/*
 * Immutable records carry diagnostic results: per-area health cards, issues with severity and
 * confidence, upgrade suggestions, and a summary bundling all three lists with an overall level
 * and score. Issues derive their priority label and explanatory text from their level alone.
 */
using System.Collections.Generic;

namespace RigCheck;

/// <summary>
/// Listed in rising severity, but the switches below match members by name, not by numeric order.
/// </summary>
public enum DiagnosticLevel
{
    Healthy,
    Information,
    Attention,
    ActionRequired
}

public enum DiagnosticConfidence
{
    Medium,
    High
}

public sealed record HealthCard(
    string Name,
    string Status,
    string Summary,
    DiagnosticLevel Level,
    int Score);

public sealed record DiagnosticIssue(
    string Title,
    string WhatItMeans,
    string RecommendedAction,
    DiagnosticLevel Level,
    DiagnosticConfidence Confidence,
    string Evidence,
    string TechnicalDetails = "")
{
    /// <summary>
    /// Healthy and Information both fall through the discard arm to "Optional", so any level added
    /// later also lands there unless it gets its own arm.
    /// </summary>
    public string ActionPriority =>
        Level switch
        {
            DiagnosticLevel.Attention => "Recommended",
            DiagnosticLevel.ActionRequired => "Fix Now",
            _ => "Optional"
        };

    /// <summary>
    /// Splits levels the same way as ActionPriority, so the label and this text stay consistent.
    /// </summary>
    public string WhyItMatters =>
        Level switch
        {
            DiagnosticLevel.Attention
                => "This is not an emergency, but dealing with it can improve reliability, performance or prevent the issue becoming more serious.",
            DiagnosticLevel.ActionRequired
                => "This finding can affect reliability, data safety, temperatures or normal PC operation and should be dealt with promptly.",
            _ => "This is useful supporting information rather than an urgent fault."
        };
}

public sealed record UpgradeRecommendation(
    string Title,
    string Recommendation,
    string Evidence,
    string ExpectedBenefit,
    DiagnosticConfidence Confidence,
    bool IsRecommended = true);

public sealed record DiagnosticSummary(
    string OverallStatus,
    string OverallSummary,
    DiagnosticLevel OverallLevel,
    int OverallScore,
    IReadOnlyList<HealthCard> HealthCards,
    IReadOnlyList<DiagnosticIssue> Issues,
    IReadOnlyList<UpgradeRecommendation> UpgradeRecommendations);
