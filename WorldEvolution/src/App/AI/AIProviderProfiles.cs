/*
 * Defines which AI providers can be targeted and the categories a failed provider call can be
 * sorted into.
 */
using System.Text.Json;
using WorldEvolution.Shared;

namespace WorldEvolution.App.AI;

public enum AiProvider
{
    Jev,
    DeepSeek,
}

public enum AiFailureKind
{
    MissingCredential,
    Authentication,
    InsufficientBalance,
    InvalidRequest,
    RateLimited,
    ProviderUnavailable,
    Network,
    Timeout,
    InvalidResponse,
    FeatureDisabled,
}
