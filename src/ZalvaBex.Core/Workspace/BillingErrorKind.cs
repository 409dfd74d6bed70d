/*
 * Seven billing failure causes, from provider and key checks to network and HTTP errors.
 */
namespace ZalvaBex.Workspace;

public enum BillingErrorKind
{
    NotCaldanoProvider,
    MissingApiKey,
    Timeout,
    Unreachable,
    Unauthorized,
    EndpointNotDeployed,
    HttpStatus,
}
