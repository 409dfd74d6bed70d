using System;
using System.Text.Json.Nodes;

namespace ZalvaBex.Protocol;

/// <summary>
/// A single part of a turn input: text for plain text, localImage for a
/// local file path, skill for a discovered skill (name and path), and
/// mention for a named mention with a path.
/// </summary>
public abstract record TurnInputPart
{
    /// <summary>
    /// The "type" strings are the wire tags the agent reads, so renaming a case must not change
    /// them.
    /// </summary>
    public JsonObject ToJson() => this switch
    {
        Text t => new JsonObject
        {
            ["type"] = "text",
            ["text"] = t.Value,
        },
        LocalImage i => new JsonObject
        {
            ["type"] = "localImage",
            ["path"] = i.Path,
        },
        Skill s => new JsonObject
        {
            ["type"] = "skill",
            ["name"] = s.Name,
            ["path"] = s.Path,
        },
        Mention m => new JsonObject
        {
            ["type"] = "mention",
            ["name"] = m.Name,
            ["path"] = m.Path,
        },
        _ => throw new InvalidOperationException(),
    };

    /// <summary>
    /// Records nested and sealed so the switch above covers every kind.
    /// </summary>
    public sealed record Text(string Value) : TurnInputPart;

    public sealed record LocalImage(string Path) : TurnInputPart;

    public sealed record Skill(string Name, string Path) : TurnInputPart;

    public sealed record Mention(string Name, string Path) : TurnInputPart;
}
