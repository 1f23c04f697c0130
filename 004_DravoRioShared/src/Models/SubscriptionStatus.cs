namespace DravoRio.Shared.Models;

/// <summary>
/// TrialEligible is null when the API does not say, which the app treats as eligible.
/// </summary>
public sealed record SubscriptionStatus(
    bool Active,
    string? Plan = null,
    string? ExpiresAt = null,
    bool HasStripeBilling = false,
    bool? TrialEligible = null);
