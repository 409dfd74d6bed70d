using System.Text.Json.Nodes;
using ZalvaBex.Protocol;

namespace ZalvaBex.Protocol;

/// <summary>One option of a question put to the user.</summary>
public sealed record UserQuestionOption(string Label, string Description = "");
