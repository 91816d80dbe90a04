/*
 * Reports a failed query, keeping the provider and a short message as separate properties while
 * Message combines both and the cause stays as InnerException.
 */
namespace RigCheck;

internal sealed class SpecQueryException : Exception
{
    public SpecQueryException(string provider, string userMessage, Exception innerException)
        : base($"Failed to query {provider}: {userMessage}", innerException)
    {
        Provider = provider;
        UserMessage = userMessage;
    }

    public string Provider { get; }

    public string UserMessage { get; }
}
