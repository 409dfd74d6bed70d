/*
 * Models sign-in status as a closed set of record cases; consumers switch on the concrete case and
 * read its payload, such as the signed-in account name.
 */
namespace ZalvaBex.Agent;

public abstract record AuthState
{
    public sealed record SignedOut                                                : AuthState;
    public sealed record SigningIn(string?        FallbackAuthorizeUrl)           : AuthState;
    public sealed record SignedIn(string           AccountName)                   : AuthState;
    public sealed record Expired(string             Reason)                       : AuthState;
    public sealed record Failed(string              Message)                      : AuthState;
}
