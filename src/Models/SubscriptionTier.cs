namespace TelsaRel.Models;

/// <summary>
/// Subscription tiers, lowest first: a tier includes every component of the tiers declared before it
/// </summary>
public enum SubscriptionTier
{
    PRO,
    ATS
}
