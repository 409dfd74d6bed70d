/*
 * Renders the composer card, its attachment pills and an inline completion popup from coordinator
 * state, and sends user edits back to the coordinator. Card events write the draft or call
 * coordinator actions. Update redraws the card and the pills, and both Update and typing end in
 * RefreshCompletion, which reads the trigger at the end of the draft and shows a slash card, a
 * mention card or nothing. A changed mention query starts an async file search, and its result
 * redraws the card only if no newer search has started since. Mount and Detach move the single
 * root between host Borders.
 */
using ZalvaBex.UI.Components;
using ZalvaBex.Agent;
using ZalvaBex.Theme;
using ZalvaBex.Protocol;
using ZalvaBex.Workspace;
using ZalvaBex.UI.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.UI;

namespace ZalvaBex.UI.Conversation;

/// <summary>
/// The bottom composer, mounted in both the welcome hero and the transcript (in one or
/// the other at a time). It owns the composer card, the skill/file attachment pills above
/// it, and the <c>/</c> command/skill + <c>@</c> file completion card above that. State lives
/// in the coordinator; this view re-renders it.
/// </summary>
public sealed class ComposerContainer
{
    /// <summary>
    /// Limits the rows in the mention card; Take drops any further entries in FileSearchMatches.
    /// </summary>
    private const int MaxMentionRows = 12;

    private readonly ShellContext _ctx;
    private readonly JzComposerCard _card;
    private readonly StackPanel _pills;
    private readonly ScrollViewer _pillScroll;
    private readonly Border _completionHost = new();
    private readonly StackPanel _root;
    /// <summary>
    /// The Border that currently holds _root, or null while detached.
    /// </summary>
    private Border? _host;
    /// <summary>
    /// Bumped by each search so SearchMentionsAsync can tell whether it is still the latest one.
    /// </summary>
    private int _searchGeneration;
    /// <summary>
    /// Holds the query last sent to the search, so repeated RefreshCompletion calls with the same
    /// draft (for example from Update) do not search again. It is reset to null when no mention is
    /// active, so retyping the same query searches afresh.
    /// </summary>
    private string? _lastMentionQuery;

    public ComposerContainer(ShellContext ctx)
    {
        _ctx = ctx;
        var env = ctx.Env;
        var theme = env.Theme;
        var c = ctx.C;

        _card = new JzComposerCard(env);
        // The draft is stored before RefreshCompletion so the trigger is parsed from the new text.
        _card.TextChanged += text => { c.DraftText = text; RefreshCompletion(); };
        _card.SendRequested += () => ctx.Run(c.SendCurrentDraftAsync);
        _card.StopRequested += () => ctx.Run(c.InterruptActiveTurnAsync);
        _card.AttachRequested += () => ctx.Run(c.PromptAttachFilesAsync);
        _card.PermissionSelected += c.SetPermissionMode;
        _card.ModelSelected += (model, effort) => c.SelectModel(model, effort);
        _card.EffortSelected += c.SelectReasoningEffort;

        _pills = Ui.H(theme.Spacing.Xs);
        _pillScroll = Ui.Scroll(_pills, horizontal: true);

        _completionHost.HorizontalAlignment = HorizontalAlignment.Left;
        _root = Ui.V(theme.Spacing.Sm, _completionHost, _pillScroll, _card.Root);
    }

    public FrameworkElement Root => _root;

    /// <summary>
    /// A null ActiveSession counts as not running.
    /// </summary>
    private bool IsRunning => _ctx.C.ActiveSession is { } session && session.RunState == SessionRunState.Running;

    /// <summary>Parent the same card element into a surface (hero and transcript share it one at a time).</summary>
    public Border Mount()
    {
        // Unhooks _root from any earlier Border before it becomes the Child of a new one, because
        // a XAML element can have only one parent.
        Detach();
        _host = new Border { Child = _root };
        return _host;
    }

    public void Detach()
    {
        if (_host is not null) _host.Child = null;
        _host = null;
    }

    public void Update()
    {
        var c = _ctx.C;
        var env = _ctx.Env;

        _card.Update(c.DraftText, c.PermissionMode, IsRunning,
            new ComposerModelState(c.Models, c.SelectedModel, c.SelectedEffort, c.EffortsFor));

        // The pills are rebuilt from scratch on each Update.
        _pills.Children.Clear();

        foreach (var skill in c.AttachedSkills)
        {
            // Copied to a local so each removal lambda captures its own skill name.
            var name = skill.Name;
            _pills.Children.Add(Dorvorix.Chip(env, $"/{skill.Name}  ×", "\uE734", () => c.DetachSkill(name), outlined: true));
        }

        foreach (var path in c.AttachedFiles)
        {
            var captured = path;
            // The icon depends on whether the file's extension is in InlineImageExtensions.
            var isImage = PathOpener.InlineImageExtensions.Contains(PathOpener.Ext(path));
            _pills.Children.Add(Dorvorix.Chip(env, $"{Path.GetFileName(path)}  ×", isImage ? "\uEB9F" : "\uE8A5", () => c.DetachFile(captured), outlined: true, tooltip: path));
        }

        // Collapsing the empty scroller keeps it from taking space in the stack.
        _pillScroll.Visibility = _pills.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshCompletion();
    }

    private void RefreshCompletion()
    {
        var c = _ctx.C;

        // Only a trigger at the end of the draft counts.
        if (AppCoordinator.ParseTrailingComposerTrigger(c.DraftText) is { } trigger)
        {
            switch (trigger.Kind)
            {
                case ComposerTriggerKind.Slash:
                    _completionHost.Child = SlashCard(trigger);
                    return;
                // Outside the general workspace only; in the general workspace an @ trigger falls
                // through and clears the popup.
                case ComposerTriggerKind.Mention when !c.IsUsingGeneralWorkspace:
                    _completionHost.Child = MentionCard(trigger);
                    // The card is redrawn at once from the current matches, but a search starts
                    // only when the query changed. Typing "@ma" and then "@map" starts two
                    // searches, and the second supersedes the first.
                    if (trigger.Query != _lastMentionQuery)
                    {
                        _lastMentionQuery = trigger.Query;
                        _ = SearchMentionsAsync(trigger.Query);
                    }
                    return;
            }
        }

        _completionHost.Child = null;
        _lastMentionQuery = null;
    }

    private FrameworkElement? SlashCard(ComposerInlineTrigger trigger)
    {
        var c = _ctx.C;
        var env = _ctx.Env;
        // The init row uses an ordinal prefix test against the lowercased query, so "/in" shows it
        // and "/nit" does not.
        var q = trigger.Query.ToLowerInvariant();

        var showInit = !c.IsUsingGeneralWorkspace && (q.Length == 0 || "init".StartsWith(q, StringComparison.Ordinal));
        var matches = c.Skills
            .Where(s => q.Length == 0
                || s.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || env.Loc.SkillDisplayName(s).Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // A null result leaves the completion host empty.
        if (!showInit && matches.Count == 0) return null;

        var rows = new List<UIElement>();
        if (showInit)
        {
            // Choosing init writes "/init " into the draft instead of attaching anything.
            rows.Add(OptionRow("\uE8E5",
                env.T("composer_actionInitName"), env.T("composer_actionInitDesc"),
                command: "/init",
                onClick: () => Apply(AppCoordinator.ReplaceTrigger(c.DraftText, trigger, "/init "))));
        }

        foreach (var skill in matches)
        {
            var captured = skill;
            rows.Add(OptionRow(
                glyph: JzConversation.SkillGlyph(skill.Name),
                title: env.Loc.SkillDisplayName(skill),
                subtitle: env.Loc.SkillDescription(skill),
                command: "/" + skill.Name,
                onClick: () =>
                {
                    // The skill becomes an attachment, and its trigger text is cut from the draft.
                    // TrimEnd removes any whitespace left at the end.
                    c.AttachSkill(captured);
                    Apply(AppCoordinator.ReplaceTrigger(c.DraftText, trigger, "").TrimEnd());
                }));
        }

        return CompletionCard(env.T("composer_skills"), rows, 210);
    }

    private FrameworkElement? MentionCard(ComposerInlineTrigger trigger)
    {
        var c = _ctx.C;
        var env = _ctx.Env;
        // With no matches yet, for example before the first search completes, the card is hidden
        // until SearchMentionsAsync redraws it.
        if (c.FileSearchMatches.Count == 0) return null;

        var rows = new List<UIElement>();
        foreach (var match in c.FileSearchMatches.Take(MaxMentionRows))
        {
            // The resolved path is what gets attached, while match.Path is the text shown in the
            // row.
            var path = match.ResolvedPath;
            rows.Add(Dorvorix.SidebarRow(env, match.Path, "\uE8A5", false, () =>
            {
                c.AttachFile(path);
                Apply(AppCoordinator.ReplaceTrigger(c.DraftText, trigger, ""));
            }));
        }

        return CompletionCard(null, rows, 190);
    }

    /// <summary>Debounce-free fuzzy search; a newer query supersedes an older in-flight one.</summary>
    private async Task SearchMentionsAsync(string query)
    {
        var generation = ++_searchGeneration;
        await _ctx.C.UpdateFuzzyFileSearchAsync(query);
        if (generation != _searchGeneration) return; // a newer keystroke started another search

        // The draft is parsed again because it may have changed during the await. The card is
        // redrawn only if a mention trigger is still at the end.
        if (AppCoordinator.ParseTrailingComposerTrigger(_ctx.C.DraftText) is { Kind: ComposerTriggerKind.Mention } trigger)
            _completionHost.Child = MentionCard(trigger);
    }

    private void Apply(string newDraft)
    {
        var c = _ctx.C;
        c.DraftText = newDraft;
        // Updates the card without model state, then returns focus so typing can continue.
        _card.Update(newDraft, c.PermissionMode, IsRunning);
        _card.Focus();
        // Refreshes so the popup closes or follows the trigger that was just replaced.
        RefreshCompletion();
    }

    private FrameworkElement OptionRow(string glyph, string title, string subtitle, string command, Action onClick)
    {
        var t = _ctx.Env.Theme;
        var head = Ui.Row(t.Spacing.Sm,
            [Ui.Icon(glyph, t.Type.IconSmall, t.FgMuted),
            Ui.Text(title, t.Type.UiMedium, t.FgPrimary, 1, TextAlignment.Left)],
            null,
            [Ui.Text(command, t.Type.Code, t.FgMuted, 1, TextAlignment.Left)]);

        var box = Ui.Box(
            Ui.V(t.Spacing.Xxs, head, Ui.Text(subtitle, t.Type.Caption, t.FgMuted, 1, TextAlignment.Left)),
            t.Transparent, t.Radii.Md, Ui.Pad(t.Spacing.MdPlus, t.Spacing.Xs));

        // Hovering toggles the row background between the hover colour and transparent.
        return new Pressable(box, onClick, (_, hovering) => box.Background = hovering ? t.BgHover : t.Transparent);
    }

    private FrameworkElement CompletionCard(string? title, List<UIElement> rows, double maxListHeight)
    {
        var t = _ctx.Env.Theme;
        var list = Ui.V(t.Spacing.Xxs);
        foreach (var row in rows) list.Children.Add(row);
        var scroll = Ui.Scroll(list, horizontal: false);
        // Rows beyond this height scroll; slash cards pass 210 and mention cards pass 190.
        scroll.MaxHeight = maxListHeight;

        var content = Ui.V(t.Spacing.Xxs);
        if (title is not null)
        {
            var heading = Ui.Text(title, t.Type.Micro, t.FgMuted, 1, TextAlignment.Left);
            heading.Margin = Ui.Pad(t.Spacing.MdPlus, t.Spacing.Xs, t.Spacing.MdPlus, 0);
            content.Children.Add(heading);
        }
        content.Children.Add(scroll);

        var border = Ui.Box(content, t.BgElevated, t.Radii.Xl, Ui.Pad(t.Spacing.Sm), t.BorderDefault);
        border.Width = t.Layout.CompletionCardWidth;
        // Used only in the light theme. The Z translation of 8 lifts the card so the ThemeShadow
        // has depth to cast from.
        if (!t.IsDark)
        {
            border.Shadow = new ThemeShadow();
            border.Translation = new System.Numerics.Vector3(0, 0, 8);
        }
        return border;
    }
}
