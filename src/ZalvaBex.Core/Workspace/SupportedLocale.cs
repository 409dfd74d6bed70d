/*
 * Locales the app supports, read and written in JSON as the tags "zh-CN" and "en".
 */
using System.Text.Json.Serialization;

namespace ZalvaBex.Workspace;

[JsonConverter(typeof(JsonStringEnumConverter<SupportedLocale>))]
public enum SupportedLocale
{
    [JsonStringEnumMemberName("zh-CN")]
    ZhCN,
    [JsonStringEnumMemberName("en")]
    En,
}
