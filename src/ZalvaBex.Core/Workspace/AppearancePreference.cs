/*
 * Appearance setting, read and written in JSON as the lowercase strings "system", "light" or
 * "dark" rather than numbers.
 */
using System.Text.Json.Serialization;

namespace ZalvaBex.Workspace;

[JsonConverter(typeof(JsonStringEnumConverter<AppearancePreference>))]
public enum AppearancePreference
{
    [JsonStringEnumMemberName("system")]
    System,
    [JsonStringEnumMemberName("light")]
    Light,
    [JsonStringEnumMemberName("dark")]
    Dark,
}
