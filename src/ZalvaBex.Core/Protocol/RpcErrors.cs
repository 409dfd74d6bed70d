/*
 * Transport failures: one for a closed connection and one for a timed-out request, which is a
 * TimeoutException naming the method.
 */
namespace ZalvaBex.Protocol;

public sealed class TransportClosedException : Exception
{
    public TransportClosedException() : base("Agent app-server connection is closed.")
    {
    }
}

public sealed class TransportTimeoutException(string method) : TimeoutException($"Agent request '{method}' timed out.")
{
    public string Method { get; } = method;
}
