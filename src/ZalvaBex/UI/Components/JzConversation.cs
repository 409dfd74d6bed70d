/*
 * Builds the WinUI elements that make up one conversation stream: tool activity cards, approval
 * and question prompts, markdown replies with code blocks, whole turns, error cards and inline
 * media cards. TurnView puts a turn together in a fixed order: the user bubble, attachments, a
 * reasoning expander, one ToolCard per tool, the assistant reply, media, an error card and a
 * footer that appears on hover. Markdown runs through ParseMarkdown into Prose and Code segments.
 * MarkdownView then rebuilds only the segments that changed, ProseBlock handles headings and
 * bullets line by line, and AppendInlines handles inline emphasis. During streaming a
 * TurnLiveParts keeps one MarkdownView and the reasoning TextBlock alive, so deltas update in
 * place. QuestionCard holds the picked option and the typed text for each question in two
 * dictionaries that its closures capture, and CollectAnswers turns them into answers when Submit
 * is pressed.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using ZalvaBex.Agent;
using ZalvaBex.Protocol;
using ZalvaBex.Workspace;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Bold = Microsoft.UI.Xaml.Documents.Bold;
using Image = Microsoft.UI.Xaml.Controls.Image;
using Hyperlink = Microsoft.UI.Xaml.Documents.Hyperlink;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using Thickness = Microsoft.UI.Xaml.Thickness;
using Windows.Foundation;
using Windows.Storage.Pickers;
using ZalvaBex.Theme;
using Colors = Microsoft.UI.Colors;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using TextWrapping = Microsoft.UI.Xaml.TextWrapping;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace ZalvaBex.UI.Components;

/// <summary>
/// Conversation-stream building blocks: the tool activity card, tool-call /
/// file-change approval card, user-question card, and code block.
///
/// Each builder below renders one branch of the conversation stream:
///   - ToolCard         ← tool activity items (DisplayCommand / FileChanges)
///   - ApprovalCard     ← tool-call / file-change approval prompts
///   - QuestionCard     ← ask-user-question card (options + "Other" input)
///   - CodeBlockCard    ← fenced code blocks with a copy button
///
/// The conversation stream itself consumes these exports (TurnView); the
/// agent module provides the ConversationTurnModel / ToolActivityItem shapes.
/// </summary>
public static partial class JzConversation
{
    /// <summary>
    /// Max width of an inline media preview. A wider image must fit this
    /// width instead of overflowing the reading column.
    /// </summary>
    public const double InlineImageMaxWidth = 520;

    /// <summary>
    /// Max height for a chat image preview — a 1536-px-tall generated portrait
    /// must not render as a ~1500-row card in the reading column.
    /// </summary>
    public const double InlineImageMaxHeight = 380;

    /// <summary>Inline media card width floor for small images and videos.</summary>
    public const double InlineCardMinWidth = 180;
    /// <summary>
    /// Each card owns its expanded flag as a captured local, so cards toggle independently. The
    /// body is cleared and rebuilt on every toggle rather than shown and hidden.
    /// </summary>
    public static FrameworkElement ToolCard(JzEnv env, ToolActivityItem item, bool initiallyExpanded, Action<string>? onSelectFile = null)
    {
        var t = env.Theme;
        // Captured by Rebuild and by the header click closure; flipping it and then calling
        // Rebuild is the only way the card changes state.
        bool expanded = initiallyExpanded;

        var body = new StackPanel();
        // Created before Rebuild exists so Rebuild can swap its glyph; Rebuild sets the glyph
        // again from the same flag, so the two never disagree.
        var chevron = Ui.Icon(expanded ? "\uE70E" : "\uE70D", t.Type.IconMicro, t.FgMuted);

        void Rebuild()
        {
            // Clearing first means collapsing throws away the diff or output elements, and
            // expanding again creates them fresh from the item.
            body.Children.Clear();
            chevron.Glyph = expanded ? "\uE70E" : "\uE70D";   // ChevronUp / ChevronDown
            if (!expanded) return;

            body.Children.Add(Ui.Rule(t, t.BorderSubtle));

            // When the item has any file changes, they take the whole body and the early return
            // below skips OutputText, even if it is non-empty.
            if (item.FileChanges.Count > 0)
            {
                var list = Ui.V(t.Spacing.Md);
                list.Padding = Ui.Pad(t.Spacing.Lg);
                foreach (var change in item.FileChanges)
                {
                    // The kind is lowercased first, so "Create" and "ADD" both map to the add
                    // label. Any other value, including an empty string, falls through to the
                    // update label with the muted brush.
                    var (kindLabel, kindBrush) = change.Kind.Type.ToLowerInvariant() switch
                    {
                        "add" or "create" => (env.T("tool_changeAdd"), t.StatusLive),
                        "delete" or "remove" => (env.T("tool_changeDelete"), t.StatusDanger),
                        _ => (env.T("tool_changeUpdate"), t.FgMuted),
                    };
                    var pathText = Ui.Text(change.Path, t.Type.Code, t.FgPrimary);
                    // The click passes the raw change path to onSelectFile; when no callback is
                    // given the click does nothing, but the hover underline still toggles.
                    var path = new Pressable(pathText,
                        onClick: () => onSelectFile?.Invoke(change.Path),
                        onHover: (_, h) =>
                        {
                            pathText.TextDecorations = h ? Windows.UI.Text.TextDecorations.Underline : Windows.UI.Text.TextDecorations.None;
                        });
                    list.Children.Add(Ui.H(t.Spacing.Md,
                        path,
                        Ui.Box(Ui.Text(kindLabel, t.Type.Micro, kindBrush), t.BgSubtle, t.Radii.Pill, Ui.Pad(t.Spacing.Sm, t.Spacing.Xxs))));

                    // A diff that is only whitespace gets no block; otherwise the trimmed text
                    // goes to DiffBlock.
                    if (change.Diff.Trim().Length > 0)
                        list.Children.Add(DiffBlock(env, change.Diff.Trim()));
                }
                body.Children.Add(list);
                return;
            }

            // Output appears only when it is non-blank after trimming. Tail keeps the last 6000
            // characters, so a long log shows its end rather than its start.
            if (item.OutputText.Trim().Length > 0)
            {
                var output = Ui.Text(Tail(item.OutputText.Trim(), 6000), t.Type.Code, t.FgSecondary, 0);
                output.IsTextSelectionEnabled = true;
                body.Children.Add(new Border { Child = output, Background = t.BgCodeBlock, Padding = Ui.Pad(t.Spacing.Lg) });
            }
        }

        // The header icon and label follow the Kind string, while the body follows
        // FileChanges.Count, so the two are chosen independently.
        bool isChange = item.Kind == "fileChange";
        // An empty title gives a null middle slot to Ui.Row instead of an empty text element.
        var command = item.DisplayTitle.Length == 0 ? null
            : Ui.Text(item.DisplayTitle, t.Type.Code, t.FgMuted);
        if (command is not null) command.TextTrimming = TextTrimming.CharacterEllipsis;
        // Failure outranks progress: a failed item shows the danger icon even when it is not
        // completed, and the spinner shows only for items that are neither failed nor completed.
        UIElement status = item.IsFailed
            ? Ui.Icon("\uEA39", t.Type.IconSmall, t.StatusDangerDot)
            : !item.IsCompleted ? Dorvorix.Spinner(env, 12)
            : Ui.Icon("\uE73E", t.Type.IconSmall, t.StatusLive);

        var header = Ui.Row(t.Spacing.Md,
            [Ui.Icon(isChange ? "\uE90F" : "\uE756", t.Type.IconSmall, t.FgMuted),
            Ui.Text(isChange ? env.T("tool_fileChanges") : env.T("tool_command"),
                t.Type.CaptionMedium, t.FgPrimary)],
            command,
            [status, chevron]);

        // The whole padded header is the hit target; each click inverts the flag and rebuilds the
        // body.
        var headerButton = new Pressable(new Border { Child = header, Padding = Ui.Pad(t.Spacing.Lg, t.Spacing.Md) },
            onClick: () => { expanded = !expanded; Rebuild(); });

        // This first call fills the body when the card starts expanded and leaves only the header
        // when it starts collapsed.
        Rebuild();

        return Ui.Box(Ui.V(0, headerButton, body), t.BgSurface, t.Radii.Lg, Ui.Pad(0),
            stroke: t.BorderSubtle, strokeThickness: 1);
    }

    /// <summary>
    /// Strings up to max are returned unchanged; longer ones keep their last max characters behind
    /// "...". For example, with max 6000 a 6500-character log becomes "..." plus characters 500 to
    /// 6499, which is 6003 characters.
    /// </summary>
    static string Tail(string s, int max) => s.Length <= max ? s : "..." + s[^max..];

    /// <summary>Unified-diff block: added / removed lines get the `diffAddedFg/Bg` /
    /// `diffRemovedFg/Bg` highlighting, hunk headers are muted.</summary>
    static FrameworkElement DiffBlock(JzEnv env, string diff)
    {
        var t = env.Theme;
        var list = Ui.V(0);
        // Only the first 400 lines after splitting on '\n' are rendered and the rest are dropped.
        // A CRLF diff keeps its trailing '\r' on each line.
        foreach (var line in diff.Split('\n').Take(400))
        {
            Brush background;
            Brush foreground;
            // Lines starting with "+++" or "---" are unified-diff file headers, so they skip the
            // added and removed colours and take the neutral branch. So "+foo" is added, "+++ b/x"
            // is neutral and "@@ -1 +1 @@" is muted.
            if (line.StartsWith('+') && !line.StartsWith("+++", StringComparison.Ordinal))
            {
                background = t["diffAddedBg"]; foreground = t["diffAddedFg"];
            }
            else if (line.StartsWith('-') && !line.StartsWith("---", StringComparison.Ordinal))
            {
                background = t["diffRemovedBg"]; foreground = t["diffRemovedFg"];
            }
            else
            {
                background = t.Transparent;
                foreground = line.StartsWith("@@", StringComparison.Ordinal) ? t.FgMuted : t.FgSecondary;
            }
            // A blank diff line is given a single space, so it still gets its own row with text in
            // it.
            var text = Ui.Text(line.Length == 0 ? " " : line, t.Type.Code, foreground, 0);
            list.Children.Add(new Border { Child = text, Background = background, Padding = Ui.Pad(t.Spacing.Md, 0) });
        }
        return Ui.Box(list, t.BgCodeBlock, t.Radii.Sm, Ui.Pad(0, t.Spacing.Sm));
    }

    /// <summary>
    /// Holds no state: each button calls its callback directly, and nothing here disables the
    /// buttons or removes the card after a choice.
    /// </summary>
    public static FrameworkElement ApprovalCard(JzEnv env, string title, string commandOrPath, Action onAllow, Action onDeny)
    {
        var t = env.Theme;
        var col = Ui.V(t.Spacing.MdPlus);
        col.Children.Add(Ui.H(t.Spacing.Md, Ui.Dot(t.StatusWarningDot, t.Layout.ApprovalDot), Ui.Text(title, t.Type.UiMedium, t.FgPrimary)));
        // With an empty command or path the code box is left out, leaving just the title and the
        // two buttons.
        if (commandOrPath.Length > 0)
        {
            var command = Ui.Text(commandOrPath, t.Type.Code, t.FgSecondary, 0);
            command.IsTextSelectionEnabled = true;
            col.Children.Add(Ui.Box(command, t.BgCodeBlock, t.Radii.Md, Ui.Pad(t.Spacing.MdPlus)));
        }
        col.Children.Add(Ui.H(t.Spacing.Md, Dorvorix.Button(env, env.T("approval_allow"), null, JzButtonVariant.Primary, onAllow),
            Dorvorix.Button(env, env.T("approval_deny"), null, JzButtonVariant.Secondary, onDeny)));
        return Ui.Box(col, t.BgCanvas, t.Radii.Xl, Ui.Pad(t.Spacing.Xl), stroke: t.StatusWarningDot, strokeThickness: 1);
    }

    public static FrameworkElement QuestionCard(JzEnv env, IReadOnlyList<UserQuestionPrompt> questions,
        Action<IReadOnlyDictionary<string, IReadOnlyList<string>>> onSubmit)
    {
        var t = env.Theme;
        // Both dictionaries live as long as the card, because the click, TextChanged and submit
        // closures all capture them.
        var selected = new Dictionary<string, string>();   // question.Id → chosen answer string
        var custom = new Dictionary<string, string>();     // question.Id → "Other" free text

        var col = Ui.V(t.Spacing.Lg);
        foreach (var q in questions)
        {
            var section = Ui.V(t.Spacing.Md);
            section.Children.Add(Ui.H(t.Spacing.Sm, Ui.Dot(t.StatusWarningDot, t.Layout.ApprovalDot), Ui.Text(q.Question, t.Type.UiMedium, t.FgPrimary, 0)));

            // A null option list is treated like an empty one, which also makes the free-text box
            // appear below.
            var options = q.Options ?? [];
            if (options.Count > 0)
            {
                var rowsPanel = Ui.V(t.Spacing.Xs);
                // The list is shared by reference, so a click closure made for an early option
                // still sees every row added later when it runs.
                var rows = new List<(Border box, FontIcon icon, string label)>();
                foreach (var opt in options)
                {
                    var icon = Ui.Icon("\uECCA", t.Type.Icon, t.FgMuted); // RadioButtonUnchecked / RadioButtonChecked
                    var stack = Ui.V(t.Spacing.Xxs, Ui.Text(opt.Label, t.Type.UiMedium, t.FgPrimary, 0));
                    if (opt.Description.Length > 0) stack.Children.Add(Ui.Text(opt.Description, t.Type.Caption, t.FgMuted, 0));
                    var row = Ui.Box(Ui.H(t.Spacing.Md, icon, stack), t.BgSurface, t.Radii.Md, Ui.Pad(t.Spacing.Lg, t.Spacing.Md));
                    rows.Add((row, icon, opt.Label));

                    // The label is what gets stored as the answer, keyed by question Id, and it is
                    // also the key used for highlighting.
                    string optionLabel = opt.Label;
                    rowsPanel.Children.Add(new Pressable(row, onClick: () =>
                    {
                        selected[q.Id] = optionLabel;
                        foreach (var r in rows)
                        {
                            // Rows are matched by label, so two options with the same label light
                            // up together.
                            bool isSel = r.label == optionLabel;
                            r.box.Background = isSel ? t.BgSidebarActive : t.BgSurface;
                            r.icon.Glyph = isSel ? "\uECCC" : "\uECCA";  // RadioButtonChecked / RadioButtonUnchecked
                            r.icon.Foreground = isSel ? t.FgPrimary : t.FgMuted;
                        }
                    }));
                }
                section.Children.Add(rowsPanel);
            }

            // The free-text box appears when IsOther is true or when there are no options, so a
            // question without options only takes typed text.
            if (q.IsOther == true || options.Count == 0)
            {
                var input = Ui.PlainTextBox(t, t.Type.Ui, env.T("question_otherPlaceholder"));
                var qid = q.Id;
                // Every keystroke overwrites the stored text. Clearing the box leaves an empty
                // string, which CollectAnswers treats as no answer, falling back to the picked or
                // first option.
                input.TextChanged += (_, _) => custom[qid] = input.Text;
                section.Children.Add(new Border { Child = input, Height = t.Layout.SidebarRowHeight, Padding = Ui.Pad(t.Spacing.Lg, 0), CornerRadius = new CornerRadius(t.Radii.Md), Background = t.BgSurface, BorderBrush = t.BorderInput, BorderThickness = new Thickness(1) });
            }

            col.Children.Add(section);
        }

        // The answers are collected when the button is clicked, not when the card is built, and
        // every click calls onSubmit again with the current state.
        col.Children.Add(Dorvorix.Button(env, env.T("question_submit"), null, JzButtonVariant.Primary, () => onSubmit(CollectAnswers(questions, selected, custom))));

        return Ui.Box(col, t.BgCanvas, t.Radii.Xl, Ui.Pad(t.Spacing.Xl), stroke: t.StatusWarningDot, strokeThickness: 1);
    }

    /// <summary>Resolve the widget state into the `id → answer list` the model resumes on: a
    /// typed "Other" answer wins, else the picked option, else the first option.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> CollectAnswers(
        IReadOnlyList<UserQuestionPrompt> questions,
        IReadOnlyDictionary<string, string> selected,
        IReadOnlyDictionary<string, string> custom)
    {
        // A question with no typed text, no selection and no options gets no entry at all. If two
        // questions share an Id, the later one overwrites the earlier.
        var result = new Dictionary<string, IReadOnlyList<string>>();
        foreach (var q in questions)
        {
            // Typed text wins even when an option is also picked. For example, options [A, B] with
            // B picked and typed "  x " gives ["x"], while with typed "   " and nothing picked it
            // gives ["A"].
            if (custom.TryGetValue(q.Id, out var typed) && typed.Trim().Length > 0)
                result[q.Id] = [typed.Trim()];
            else if (selected.TryGetValue(q.Id, out var picked))
                result[q.Id] = [picked];
            else if (q.Options is { Count: > 0 } options)
                result[q.Id] = [options[0].Label];
        }
        return result;
    }

    // ----------------- Markdown -----------------

    /// <summary>
    /// A markdown block. `ParseMarkdown` splits raw assistant markdown into an
    /// ordered run of these: prose (inline-rendered) and fenced code blocks.
    /// </summary>
    public abstract record MdSegment
    {
        /// <summary>
        /// Records compare by value, so two Prose segments with the same text are equal;
        /// MarkdownView relies on this to skip unchanged blocks.
        /// </summary>
        public sealed record Prose(string Text) : MdSegment;
        public sealed record Code(string Language, string Body) : MdSegment;
    }

    /// <summary>
    /// Incremental twin of <see cref="Markdown"/>: segments parse once per `Update`
    /// and existing elements rebuild only for segments whose record equality changed —
    /// a stream tick re-renders only the trailing prose segment. Reference equality on
    /// segments would not work: `ParseMarkdown` returns fresh records, so the
    /// whole tree would rebuild on every tick.
    /// </summary>
    public sealed class MarkdownView
    {
        private readonly JzEnv _env;
        private readonly Action<string>? _onOpenLink;
        private readonly JzFont? _font;
        /// <summary>
        /// This list stays in step with Root.Children, index for index; Update changes both
        /// together, and that pairing is what makes positional replacement correct.
        /// </summary>
        private readonly System.Collections.Generic.List<MdSegment> _segments = [];

        public MarkdownView(JzEnv env, Action<string>? onOpenLink, JzFont? font = null)
        {
            _env = env; _onOpenLink = onOpenLink; _font = font;
            // Root is created once and keeps its identity across updates, so callers can attach it
            // one time and keep streaming into it.
            Root = Ui.V(env.Theme.Spacing.Md);
        }

        public StackPanel Root { get; }

        /// <summary>
        /// Parses the full text again, then walks the new segments in order: equal ones are
        /// skipped, changed ones replace the element at the same index, and new ones are appended.
        /// For example, going from [Prose "Hi", Code] to [Prose "Hi", Code, Prose "more"] only
        /// appends one element.
        /// </summary>
        public void Update(string markdown)
        {
            var t = _env.Theme;
            var segments = ParseMarkdown(markdown);
            for (int i = 0; i < segments.Count; i++)
            {
                // This is value equality, so while text streams in, the earlier segments compare
                // equal and keep their existing elements.
                if (i < _segments.Count && _segments[i] == segments[i]) continue;
                FrameworkElement element = segments[i] switch
                {
                    MdSegment.Code code => CodeBlockCard(_env, code.Language, code.Body),
                    MdSegment.Prose prose => ProseBlock(_env, prose.Text, _onOpenLink, _font ?? t.Type.Prose, t.FgPrimary),
                    _ => throw new System.InvalidOperationException("unknown markdown segment")
                };
                // The replacement is done by index, which is why _segments and Root.Children must
                // never be changed separately.
                if (i < _segments.Count) { _segments[i] = segments[i]; Root.Children[i] = element; }
                else { _segments.Add(segments[i]); Root.Children.Add(element); }
            }
            // Trims the trailing elements when the new parse has fewer segments; if the markdown
            // becomes empty, every child is removed.
            while (_segments.Count > segments.Count)
            {
                _segments.RemoveAt(_segments.Count - 1);
                Root.Children.RemoveAt(Root.Children.Count - 1);
            }
        }
    }

    /// <summary>
    /// Live assistant text for one streaming turn: deltas land in place instead of rebuilding the
    /// whole reading column. Caller contract — rebuild the parts when the card SHAPE changes
    /// (tools / reasoning presence); `Update` is content-only.
    /// </summary>
    public sealed class TurnLiveParts(JzEnv env, Action<string>? onOpenLink)
    {
        /// <summary>
        /// Created once for the turn with no font override, so the reply uses the theme's prose
        /// font.
        /// </summary>
        public MarkdownView Reply { get; } = new(env, onOpenLink);
        /// <summary>
        /// TurnView assigns this while building the reasoning expander; it stays null when the turn
        /// was built without a reasoning summary.
        /// </summary>
        public TextBlock? Reasoning { get; set; }

        public void Update(ConversationTurnModel turn)
        {
            Reply.Update(turn.AssistantText);
            // The reasoning text changes only if the block exists and the text actually differs. A
            // summary that first appears mid-stream needs the parts rebuilt, as the class contract
            // says.
            if (Reasoning is not null && Reasoning.Text != turn.ReasoningSummary) Reasoning.Text = turn.ReasoningSummary;
        }
    }

    /// <summary>Actions offered by an inline media card.</summary>
    public sealed record MediaCardActions(Action OpenViewer, Action OpenInInspector, Action SaveAs, Action Reveal, Action? CopyImage = null);

    // Inline emphasis: `**bold**`, `` `code` ``, `[link](url)`, `*italic*`.
    [GeneratedRegex(@"(\*\*[^*]+\*\*|`[^`]+`|\[[^\]]+\]\([^)\s]+\)|\*[^*\s][^*]*\*)")]
    private static partial Regex InlineToken();

    /// <summary>
    /// Split raw assistant markdown into prose and fenced-code segments. Only
    /// ``` fences (a line whose trimmed text starts with ```) delimit code.
    /// </summary>
    public static List<MdSegment> ParseMarkdown(string raw)
    {
        // The code below is a line-by-line state machine: outside a fence, lines collect as prose;
        // an opening fence flushes that prose; inside a fence, lines collect as code. For example,
        // "Intro\n```js\nx=1\n```\nOutro" yields Prose "Intro", Code("js", "x=1"), Prose "Outro".
        var segs = new List<MdSegment>();
        var prose = new List<string>();
        // Trims only newline characters from the ends, so indentation inside the prose survives.
        // An empty run between fences adds no segment.
        void FlushProse()
        {
            var text = string.Join("\n", prose).Trim('\n');
            prose.Clear();
            if (text.Length > 0) segs.Add(new MdSegment.Prose(text));
        }

        var code = new List<string>();
        bool inFence = false;
        string lang = "";
        // CRLF becomes LF before splitting, but a lone '\r' stays inside its line.
        foreach (var line in raw.Replace("\r\n", "\n").Split('\n'))
        {
            var trimmed = line.Trim();
            // The fence is detected on the trimmed line, so indented fences count. Inside a fence,
            // any line starting with ``` closes it, and whatever follows the backticks on that
            // line is ignored.
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                if (inFence)
                {
                    // A fence closed right after it opens produces a Code segment with an empty
                    // body.
                    segs.Add(new MdSegment.Code(lang, string.Join("\n", code)));
                    code.Clear(); inFence = false;
                }
                else
                {
                    FlushProse();
                    // The language is whatever follows the backticks, trimmed, so "```  csharp "
                    // gives "csharp" and a bare ``` gives an empty string.
                    lang = trimmed[3..].Trim();
                    inFence = true;
                }
            }
            else if (inFence) code.Add(line);
            else prose.Add(line);
        }
        // While a reply streams, a code block therefore appears as soon as its opening fence
        // arrives and grows with each tick.
        if (inFence) segs.Add(new MdSegment.Code(lang, string.Join("\n", code)));   // unclosed fence runs to the end
        else FlushProse();
        return segs;
    }

    /// <summary>Assistant message markdown: fenced `CodeBlockCard`s with
    /// inline-formatted prose in between, rendered onto WinUI RichTextBlock/Run.</summary>
    public static FrameworkElement Markdown(JzEnv env, string markdown, Action<string>? onOpenLink, JzFont? font = null)
    {
        // A one-shot view: only Root is returned, so callers that need later updates must keep
        // their own MarkdownView.
        var view = new MarkdownView(env, onOpenLink, font);
        view.Update(markdown);
        return view.Root;
    }

    /// <summary>One prose paragraph renderer: handles `#`/`##`/`###` headings,
    /// `-`/`*` bullets, and inline `**bold**`/`` `code` ``/`[link](url)`/
    /// `*italic*`. Shared by assistant replies and the user turn: `fg` sets the
    /// text colour; links always keep their own colour.</summary>
    public static RichTextBlock ProseBlock(JzEnv env, string text, Action<string>? onOpenLink,
        JzFont font, Brush fg)
    {
        var t = env.Theme;
        // LineHeight falls back to 0, which lets the block use its normal line height when the
        // font gives no positive value.
        var rtb = new RichTextBlock
        {
            FontSize = font.Size,
            FontFamily = font.Family,
            FontWeight = font.Weight,
            Foreground = fg,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            LineHeight = font.LineHeight > 0 ? font.LineHeight : 0,
        };

        // Each source line becomes its own Paragraph, so blank lines become empty paragraphs and
        // keep their vertical gaps.
        foreach (var lineRaw in text.Split('\n'))
        {
            var line = lineRaw;
            var paragraph = new Paragraph();

            JzFont? heading = null; // per-line heading font (if any)
            // A heading needs its hashes at the very start of the line followed by a space, and
            // "### " and "## " share one font. Bullets may be indented, but the indent is dropped,
            // and "- " alone becomes a bare "• ".
            if (line.StartsWith("### ", StringComparison.Ordinal)) { heading = t.Type.SectionTitle; line = line[4..]; }
            else if (line.StartsWith("## ", StringComparison.Ordinal)) { heading = t.Type.SectionTitle; line = line[3..]; }
            else if (line.StartsWith("# ", StringComparison.Ordinal)) { heading = t.Type.PageTitle; line = line[2..]; }
            else if (line.TrimStart().StartsWith("- ", StringComparison.Ordinal) || line.TrimStart().StartsWith("* ", StringComparison.Ordinal))
                line = "• " + line.TrimStart()[2..];

            if (heading is not null)
            {
                // Only the heading's size and weight are applied; the font family stays the
                // block's own.
                paragraph.FontSize = heading.Size;
                paragraph.FontWeight = heading.Weight;
            }

            // Inline parsing runs after the heading or bullet prefix is removed, so "## **x**"
            // renders x bold at heading size.
            AppendInlines(env, paragraph.Inlines, line, onOpenLink);
            rtb.Blocks.Add(paragraph);
        }
        return rtb;
    }

    private static void AppendInlines(JzEnv env, InlineCollection inlines, string line, Action<string>? onOpenLink)
    {
        var t = env.Theme;
        int index = 0;
        // The regex tries bold before italic, so "**b**" is never read as italic. Italic needs a
        // non-space after its opening star, and a link URL may not contain whitespace. Text
        // between matches becomes plain Runs: "a **b** `c`" gives Run "a ", Bold "b", Run " ", and
        // code Run "c".
        foreach (Match match in InlineToken().Matches(line))
        {
            if (match.Index > index)
                inlines.Add(new Run { Text = line[index..match.Index] });

            var token = match.Value;
            if (token.StartsWith("**", StringComparison.Ordinal))
            {
                var span = new Bold();
                // The regex guarantees at least one non-star character inside, so the [2..^2]
                // slice is never empty or reversed.
                span.Inlines.Add(new Run { Text = token[2..^2] });
                inlines.Add(span);
            }
            else if (token.StartsWith('`'))
            {
                inlines.Add(new Run { Text = token[1..^1], FontFamily = t.Type.Code.Family, Foreground = t.FgSecondary });
            }
            else if (token.StartsWith('['))
            {
                // The label pattern excludes ']', so the first "](" is always the boundary. For
                // example, "[docs](a/b)" gives label "docs" and href "a/b".
                int closeBracket = token.IndexOf("](", StringComparison.Ordinal);
                string label = token[1..closeBracket];
                string href = token[(closeBracket + 2)..^1];
                var link = new Hyperlink { Foreground = t.FgPrimary, UnderlineStyle = Microsoft.UI.Xaml.Documents.UnderlineStyle.Single };
                link.Inlines.Add(new Run { Text = label });
                // The href is passed on exactly as written; with no callback the click does
                // nothing.
                link.Click += (_, _) => onOpenLink?.Invoke(href);
                inlines.Add(link);
            }
            else
            {
                // Only the italic alternative is left at this point, because the regex has four
                // alternatives and the other three are handled above.
                var span = new Italic();
                span.Inlines.Add(new Run { Text = token[1..^1] });
                inlines.Add(span);
            }
            index = match.Index + match.Length;
        }
        // Adds whatever text follows the last match; a line with no matches becomes a single Run.
        if (index < line.Length)
            inlines.Add(new Run { Text = line[index..] });
    }

    /// <summary>Fenced code block with an optional language tag and a copy button.</summary>
    public static FrameworkElement CodeBlockCard(JzEnv env, string language, string code)
    {
        // The copy handler captures the full code string, and after a click the label and icon
        // stay in the copied state; nothing here sets them back.
        var t = env.Theme;

        var copyLabel = Ui.Text(env.T("common_copy"), t.Type.Micro, t.FgMuted);
        var copyIcon = Ui.Icon("\uE8C8", t.Type.IconMicro, t.FgMuted);
        var copyLabelRow = Ui.H(t.Spacing.Xxs, copyIcon, copyLabel);
        var copyButton = new Pressable(copyLabelRow, onClick: () =>
        {
            Ui.CopyToClipboard(code);
            copyLabel.Text = env.T("common_copied");
            copyIcon.Glyph = "\uE73E";                  // CheckMark
        });

        var header = new Border
        {
            Child = Ui.Row(0, [Ui.Text(language.Length == 0 ? "code" : language, t.Type.Micro, t.FgMuted)], null, [copyButton]),
            Padding = Ui.Pad(t.Spacing.Lg, t.Spacing.Sm),
            Background = t.BgSubtle,
        };

        var codeText = Ui.Text(code, t.Type.Code, t.FgPrimary, 0);
        // NoWrap keeps each source line on one visual line.
        codeText.TextWrapping = TextWrapping.NoWrap;
        codeText.IsTextSelectionEnabled = true;
        codeText.Padding = Ui.Pad(t.Spacing.Lg);
        var scroll = Ui.Scroll(codeText, true);

        return Ui.Box(Ui.V(0, header, Ui.Rule(t, t.BorderSubtle), scroll),
            t.BgCodeBlock, t.Radii.Lg, Ui.Pad(0), stroke: t.BorderSubtle, strokeThickness: 1);
    }

    /// <summary>
    /// One turn of the conversation stream: right-aligned user bubble,
    /// attachments, thought-process expander, tool activity cards, assistant
    /// markdown, and a footer with copy/rewind affordances on hover.
    /// </summary>
    public static FrameworkElement TurnView(JzEnv env, ConversationTurnModel turn, string timeLabel,
        Action? onRewind, Action<string>? onOpenLink = null, Action? onRetry = null, Action<string>? onOpenMedia = null,
        IEnumerable<FrameworkElement>? media = null, TurnLiveParts? live = null)
    {
        // Children are added in a fixed order: user bubble, attachments, reasoning, tools, reply,
        // media, error, footer. Any section whose data is empty is skipped.
        var t = env.Theme;
        var root = Ui.V(t.Spacing.Lg);

        if (turn.UserText.Length > 0)
        {
            // User text goes through the same ProseBlock as replies, so headings, bullets and
            // inline markdown in the user's message render too.
            var bubble = Ui.Box(ProseBlock(env, turn.UserText, onOpenLink, t.Type.Prose, t.FgPrimary),
                t.BgSurface, t.Radii.Bubble, Ui.Pad(t.Spacing.Xl, t.Spacing.MdPlus),
                stroke: null, strokeThickness: 1);
            bubble.HorizontalAlignment = HorizontalAlignment.Right;
            // The fixed 80-pixel left margin, together with right alignment, keeps the user bubble
            // from spanning the full column.
            bubble.Margin = new Thickness(80, 0, 0, 0);
            root.Children.Add(bubble);
        }

        if (turn.Attachments.Count > 0)
        {
            var attachments = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal };
            attachments.HorizontalAlignment = HorizontalAlignment.Right;
            foreach (var file in turn.Attachments)
            {
                // Copied into a per-iteration local that the click closure captures.
                var captured = file;
                FrameworkElement chip;
                // A thumbnail is used only when the extension is an inline image type and the file
                // exists at render time; a missing image falls back to a filename chip.
                if (PathOpener.InlineImageExtensions.Contains(PathOpener.Ext(file)) && File.Exists(file))
                {
                    var thumb = new Pressable(new Border
                    {
                        Width = 96, Height = 96,
                        CornerRadius = new CornerRadius(t.Radii.Lg),
                        BorderBrush = t.BorderSubtle, BorderThickness = new Thickness(1),
                        Child = new Image { Source = MediaImageCache.Get(file, MediaImageCache.ThumbnailDecodeWidth), Stretch = Stretch.UniformToFill },
                    }, onClick: onOpenMedia is null ? null : () => onOpenMedia(captured));
                    thumb.Margin = new Thickness(t.Spacing.Sm, 0, 0, t.Spacing.Sm);
                    Ui.Tooltip(thumb, Path.GetFileName(file));
                    chip = thumb;
                }
                else
                {
                    chip = Ui.Box(Ui.H(t.Spacing.Xs,
                        Ui.Icon("\uE723", t.Type.IconSmall, t.FgMuted),
                        Ui.Text(Path.GetFileName(file), t.Type.Caption, t.FgMuted)),
                        t.BgSubtle, t.Radii.Pill, Ui.Pad(t.Spacing.Md, t.Spacing.Xxs));
                    chip.Margin = new Thickness(t.Spacing.Sm, 0, 0, t.Spacing.Sm);
                }
                attachments.Children.Add(chip);
            }
            root.Children.Add(attachments);
        }

        if (turn.ReasoningSummary.Length > 0)
        {
            var exp = new Microsoft.UI.Xaml.Controls.Expander
            {
                Header = Ui.Text(env.T("turn_thoughtProcess"), t.Type.CaptionMedium, t.FgMuted),
                Content = live is null ? Ui.Text(turn.ReasoningSummary, t.Type.Caption, t.FgMuted, 0)
                    : live.Reasoning = Ui.Text(turn.ReasoningSummary, t.Type.Caption, t.FgMuted, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                IsExpanded = false,
                Padding = new Thickness(0),
                MinHeight = 0,
            };
            // Clear the WinUI Expander header's chrome (background, hover background, press
            // background, borders) so the disclosure row reads as a bare toggle,
            // not a boxed control — with no visible fill state on hover or after a click.
            foreach (var key in new[] { "ExpanderHeaderBackground", "ExpanderHeaderBackgroundPointerOver",
                "ExpanderHeaderBackgroundPressed", "ExpanderContentBackground",
                "ExpanderHeaderBorderBrush", "ExpanderHeaderBorderPointerOverBrush", "ExpanderHeaderBorderPressedBrush", "ExpanderContentBorderBrush" })
                exp.Resources[key] = t.Transparent;
            // The expander's minimum height is lowered to 28 and its header padding removed, so
            // the disclosure row sits tight against the surrounding items.
            exp.Resources["ExpanderMinHeight"] = 28d;
            exp.Resources["ExpanderHeaderPadding"] = new Thickness(0);
            exp.Resources["ExpanderContentPadding"] = new Thickness(t.Spacing.Lg, t.Spacing.Sm, 0, t.Spacing.Sm);
            root.Children.Add(exp);
        }

        foreach (var tool in turn.Tools)
        {
            // The timing scope is disposed at the end of each loop iteration, so each tool card is
            // measured on its own.
            using var _ = RenderProbe.Time("turn.toolCard");
            // A card starts expanded only when it carries file changes. onOpenLink doubles as the
            // file-select callback, so clicking a changed path goes to the link handler.
            root.Children.Add(ToolCard(env, tool, tool.FileChanges.Count > 0, onOpenLink));
        }

        if (turn.AssistantText.Length > 0)
        {
            // Without live parts a fresh markdown tree is built; with them, the persistent Root is
            // updated and attached, so streaming ticks reuse its elements.
            if (live is null)
                root.Children.Add(Markdown(env, turn.AssistantText, onOpenLink));
            else
            {
                live.Reply.Update(turn.AssistantText);
                root.Children.Add(live.Reply.Root);
            }
        }

        bool hadMedia = false;
        if (media is not null)
        {
            // hadMedia becomes true only if the sequence actually yields an element; an empty
            // sequence counts as no media.
            foreach (var element in media) { root.Children.Add(element); hadMedia = true; }
        }

        // Errors stay hidden while the turn is streaming and appear once it stops, after being
        // made readable through ThreadSession.ReadableErrorMessage.
        if (turn.ErrorMessage is { Length: > 0 } err && !turn.IsStreaming)
        {
            root.Children.Add(ErrorCard(env, ThreadSession.ReadableErrorMessage(err, env.T), onRetry));
        }

        // The footer appears only for a finished turn that has reply text or media; the copy
        // button is added only when there is reply text.
        if (!turn.IsStreaming && (turn.AssistantText.Length > 0 || hadMedia))
        {
            var copyIcon = Ui.Icon("\uE8C8", t.Type.IconSmall, t.FgMuted);
            var footer = Ui.H(t.Spacing.Xs,
                turn.AssistantText.Length == 0 ? null : FooterButton(env, copyIcon, env.T("turn_copyReply"),
                    () => { Ui.CopyToClipboard(turn.AssistantText); copyIcon.Glyph = "\uE73E"; }),
                onRewind is null ? null : FooterButton(env, Ui.Icon("\uE7A7", t.Type.IconSmall, t.FgMuted), env.T("turn_rewindHere"), onRewind),
                Ui.Text(timeLabel, t.Type.Micro, t.FgMuted));
            footer.Height = t.Layout.TurnFooterHeight;
            foreach (var child in footer.Children.OfType<FrameworkElement>())
                child.VerticalAlignment = VerticalAlignment.Center;
            // Opacity hides the footer but keeps its space in the layout, so showing it on hover
            // doesn't shift the content below.
            footer.Opacity = 0;
            root.Children.Add(footer);
            root.PointerEntered += (_, _) => footer.Opacity = 1;
            root.PointerExited += (_, _) => footer.Opacity = 0;
            // Transparent fill so the whole turn area receives pointer events.
            root.Background = t.Transparent;
        }

        return root;
    }

    /// <summary>
    /// Error result card: danger-subtle fill, an error icon, the message and an
    /// optional Retry button. `message` should already be passed through
    /// `ThreadSession.ReadableErrorMessage` by the caller — this just renders it.
    /// </summary>
    public static FrameworkElement ErrorCard(JzEnv env, string message, Action? onRetry = null)
    {
        // Message text is selectable so it can be copied, and the Retry button appears only when
        // onRetry is given.
        var t = env.Theme;
        var label = Ui.Text(message, t.Type.Ui, t.StatusDanger, 0);
        label.IsTextSelectionEnabled = true;
        label.VerticalAlignment = VerticalAlignment.Center;
        var row = Ui.Row(t.Spacing.MdPlus,
            [Ui.Icon("\uEA39", t.Type.Icon, t.StatusDanger)],
            label,
            [onRetry is null ? null : Dorvorix.NativeButton(env, env.T("common_retry"), onRetry, false, "\uE72C", true)]);
        return Ui.Box(row, t.StatusDangerSubtle, t.Radii.Lg, Ui.Pad(t.Spacing.Lg, t.Spacing.MdPlus),
            stroke: null, strokeThickness: 1);
    }

    /// <summary>
    /// Draws a square hit target two pixels larger than the row action size, with a hover
    /// background swap.
    /// </summary>
    static FrameworkElement FooterButton(JzEnv env, FontIcon icon, string tip, Action onClick)
    {
        var t = env.Theme;
        var box = new Border
        {
            Width = t.Layout.RowActionSize + 2, Height = t.Layout.RowActionSize + 2,
            CornerRadius = new CornerRadius(t.Radii.Sm),
            Child = icon,
            Background = t.Transparent,
        };
        var button = new Pressable(box, onClick: onClick, onHover: (_, h) => box.Background = h ? t.BgHover : t.Transparent);
        Ui.Tooltip(button, tip);
        return button;
    }

    /// <summary>Video preview: a surface with a poster frame, released once it is unloaded for good.</summary>
    static FrameworkElement LazyVideo(JzEnv env, string mediaPath, double width, double height)
    {
        var poster = new Image { Stretch = Stretch.UniformToFill };
        // Starts loading the poster without awaiting it, using a 520 decode width, the same figure
        // as InlineImageMaxWidth.
        Ui.LoadVideoPosterAsync(mediaPath, poster, 520u);
        var video = new VideoSurface(env, mediaPath, poster, env.T("media_generatedVideo"))
        {
            Width = width, Height = height,
        };
        // Unloaded also fires when an element is only moved; checking IsLoaded inside the handler
        // releases the surface only if it has not been loaded again.
        video.Unloaded += (_, _) => { if (!video.IsLoaded) video.Release(); };
        return video;
    }

    /// <summary>Inline media card (user/assistant): width fits
    /// the media above a strip of actions.</summary>
    public static FrameworkElement InlineMediaCard(JzEnv env, string mediaPath, MediaCardActions actions)
    {
        // Video or image is decided by extension alone. Both branches fit the pixel size into 520
        // by 380 when it is known. When it is unknown, video falls back to 520 wide by the
        // layout's video height, and images to 520 by 285.
        var t = env.Theme;
        var video = PathOpener.InlineVideoExtensions.Contains(PathOpener.Ext(mediaPath));
        // The badge stays empty when the pixel size can't be read.
        var badge = Ui.Text("", t.Type.Micro with { Tabular = true }, t.FgMuted);
        badge.VerticalAlignment = VerticalAlignment.Center;
        FrameworkElement preview;
        double cardWidth;
        if (video)
        {
            var dims = MediaImageCache.PixelSize(mediaPath);
            double w = dims is { } d ? ZalvaBex.Workspace.ImageHeader.Fit(d, InlineImageMaxWidth, InlineImageMaxHeight).Width : InlineImageMaxWidth;
            double h = dims is { } d2 ? ZalvaBex.Workspace.ImageHeader.Fit(d2, InlineImageMaxWidth, InlineImageMaxHeight).Height : t.Layout.MediaVideoHeight;
            if (dims is { } d3) badge.Text = MediaDimensions(env, d3.W, d3.H);
            // The card is never narrower than 180; when the preview is narrower, its border gets a
            // subtle fill that covers the leftover width. For example, a 120-wide preview sits in
            // a 180-wide card.
            cardWidth = Math.Max(InlineCardMinWidth, w);
            var stream = LazyVideo(env, mediaPath, w, h);
            stream.HorizontalAlignment = HorizontalAlignment.Left;
            preview = new Border
            {
                Child = stream,
                Background = w < InlineCardMinWidth ? t.BgSubtle : null,
            };
        }
        else
        {
            var dims = MediaImageCache.PixelSize(mediaPath);
            double width = dims is { } d ? ZalvaBex.Workspace.ImageHeader.Fit(d, InlineImageMaxWidth, InlineImageMaxHeight).Width : InlineImageMaxWidth;
            double height = dims is { } d2 ? ZalvaBex.Workspace.ImageHeader.Fit(d2, InlineImageMaxWidth, InlineImageMaxHeight).Height : 285;
            if (dims is { } d3) badge.Text = MediaDimensions(env, d3.W, d3.H);
            cardWidth = Math.Max(InlineCardMinWidth, width);
            var image = new Image
            {
                Source = MediaImageCache.Get(mediaPath, MediaImageCache.InlineDecodeWidth),
                Width = width, Height = height,
                Stretch = dims is null ? Stretch.Uniform : Stretch.UniformToFill,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            var thumb = new Pressable(new Border
            {
                Child = image,
                Background = width < InlineCardMinWidth ? t.BgSubtle : null,
            }, onClick: actions.OpenViewer);
            Ui.Tooltip(thumb, Path.GetFileName(mediaPath));
            preview = thumb;
        }
        // "More" glyph turned by 90°.
        var more = Dorvorix.Button(env, null, "\uE712", JzButtonVariant.Icon, () => { }, env.T("media_moreActions"));
        // Rotates the icon only if the button has exactly this Pressable, Border and StackPanel
        // layout; any other layout silently leaves the glyph unrotated.
        if (more is Pressable mp && mp.Children.Count > 0 && mp.Children[0] is Border mb
            && mb.Child is StackPanel ms && ms.Children.Count > 0)
        {
            ms.Children[0].RenderTransformOrigin = new Point(0.5, 0.5);
            ms.Children[0].RenderTransform = new RotateTransform { Angle = 90 };
        }
        var menu = new MenuFlyout();
        menu.Items.Add(Dorvorix.MenuItem(env.T("media_openInspector"), "\uE7B3", actions.OpenViewer));
        // The copy item is offered only for images, and only when the caller supplies a CopyImage
        // action.
        if (!video && actions.CopyImage is { } copy)
            menu.Items.Add(Dorvorix.MenuItem(env.T("media_copyImage"), "\uE8C8", copy));                  // Copy
        menu.Items.Add(Dorvorix.MenuItem(env.T("common_saveAs"), "\uE74E", actions.SaveAs)); // Save
        menu.Items.Add(Dorvorix.MenuItem(env.T("common_revealInExplorer"), "\uE8B7", actions.Reveal));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Dorvorix.MenuItem(env.T("media_openInInspector"), "\uE90D", actions.OpenInInspector));
        // Marking the tap handled keeps it from reaching enclosing handlers before the menu opens
        // at the button.
        more.Tapped += (_, e) => { e.Handled = true; menu.ShowAt(more); };
        var actionsBar = Ui.Row(t.Spacing.Sm,
            [Ui.Icon(video ? "\uE714" : "\uEB9F", t.Type.IconSmall, t.FgMuted)],  // Video / Photo
            badge,
            [video ? Dorvorix.Button(env, null, "\uE740", JzButtonVariant.Icon, actions.OpenViewer, env.T("media_openViewer")) : null,
            Dorvorix.Button(env, null, "\uE74E", JzButtonVariant.Icon, actions.SaveAs, env.T("common_saveAs")),  // Save
            more]);
        actionsBar.Padding = Ui.Pad(t.Spacing.Lg, t.Spacing.Xs, t.Spacing.Sm, t.Spacing.Xs);
        var card = new Border
        {
            // Fit the card to the preview; the width floor keeps
            // small images from squashing the actions strip.
            Child = Ui.V(0, preview, actionsBar),
            Width = cardWidth,
            CornerRadius = new CornerRadius(t.Radii.Xl),
            Background = t.BgSurface,
            BorderBrush = t.BorderDefault,
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        return card;
    }

    /// <summary>Localized "W × H" token.</summary>
    public static string MediaDimensions(JzEnv env, int width, int height) => env.Loc.T("media_dimensions",
        new Dictionary<string, string>
        {
            ["width"] = width.ToString(CultureInfo.InvariantCulture),
            ["height"] = height.ToString(CultureInfo.InvariantCulture),
        });

    public static Microsoft.UI.Xaml.Media.ImageSource MediaImageSource(string path)
        => MediaImageCache.Get(path, 0);

    /// <summary>Glyph for a skill id; unknown skills get a generic glyph.</summary>
    public static string SkillGlyph(string name) => name switch
    {
        "image-gen" => "\uEB9F",
        "video-gen" => "\uE714",
        "pdf" => "\uEA90",
        "docx" => "\uE8A5",
        "xlsx" => "\uE80A",
        "pptx" => "\uE8A1",
        "frontend-design" => "\uE790",
        _ => "\uE734",
    };
}
