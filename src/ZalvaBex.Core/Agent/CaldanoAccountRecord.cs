/*
 * Reads an account JSON file into a record of eight string fields, then derives a display name and
 * an API origin by taking the first non-blank field in a fixed priority order.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalvaBex.Protocol;

namespace ZalvaBex.Agent;

public sealed record CaldanoAccountRecord(
    string Username,
    string User,
    string Email,
    string KeyId,
    string ExpiresAt,
    string ApiUrl,
    string ApiHost,
    string BaseUrl)
{
    public string DisplayAccountName =>
        FirstNonEmpty(Username, User, Email);

    public string ResolvedApiOrigin =>
        FirstNonEmpty(ApiUrl, ApiHost, BaseUrl);

    /// <summary>
    /// Trims each value and skips null or whitespace-only ones, so Username "  " and User " bob "
    /// yield "bob".
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.Select(v => v?.Trim()).FirstOrDefault(v => !string.IsNullOrEmpty(v));

    public static CaldanoAccountRecord? Load(string path)
    {
        try
        {
            // A missing file gives the same null result as an unreadable one.
            if (!File.Exists(path)) return null;

            var node = JsonNode.Parse(File.ReadAllText(path));
            return new CaldanoAccountRecord(
                Username:  Json.Str(node, "username"),
                User:      Json.Str(node, "user"),
                Email:     Json.Str(node, "email"),
                KeyId:     Json.Str(node, "key_id"),
                ExpiresAt: Json.Str(node, "expires_at"),
                ApiUrl:    Json.Str(node, "api_url"),
                ApiHost:   Json.Str(node, "api_host"),
                BaseUrl:   Json.Str(node, "base_url"));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Only JSON, I/O and access errors become null here; any other exception still reaches
            // the caller.
            return null;
        }
    }
}
