/*
 * Describes AI provider failures as an exception that carries the provider, the kind of failure,
 * an optional HTTP status and a retry hint, and token usage as an immutable record with a shared
 * zero instance.
 */
using System.Net;

namespace WorldEvolution.App.AI;

public sealed class AiServiceException(
    AiProvider provider,
    AiFailureKind kind,
    string message,
    HttpStatusCode? statusCode = null,
    bool canRetry = false) : Exception(message)
{
    public AiProvider Provider { get; } = provider;
    public AiFailureKind Kind { get; } = kind;
    public HttpStatusCode? StatusCode { get; } = statusCode;
    public bool CanRetry { get; } = canRetry;
}

public sealed record AiTokenUsage(
    long InputTokens,
    long OutputTokens,
    long CachedInputTokens = 0)
{
    /// <summary>
    /// Shared all-zero usage; because records compare by value, this equals any new(0, 0, 0).
    /// </summary>
    public static readonly AiTokenUsage Empty = new(0, 0, 0);
}
