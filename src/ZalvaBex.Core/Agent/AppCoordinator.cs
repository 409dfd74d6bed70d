/*
 * Holds the desktop shell's UI-facing state and turns user actions into calls on the agent daemon,
 * auth manager, billing client and update service. After each change it raises Changed with a
 * ChangeArea flag set, so views redraw only the affected regions. Durable preferences live in one
 * UIStateRecord, which the constructor loads and UpdateUiState rewrites after every mutation.
 * Daemon events arrive on the daemon's callback and pass through Post onto the captured
 * SynchronizationContext, or run under a lock when there is none, before being routed to
 * per-thread ThreadSession objects keyed by thread id. The expected order is the constructor, then
 * BootstrapAsync, which detects auth, starts the daemon, loads catalogs and billing, and begins
 * update checks.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalvaBex.Protocol;
using ZalvaBex.Localization;
using ZalvaBex.Workspace;

namespace ZalvaBex.Agent;

/// <summary>
/// Process-wide UI controller. It connects daemon events, durable files and [AgentDaemon] calls to
/// observable UI-facing state. No code below this layer touches UI elements.
/// </summary>
public sealed class AppCoordinator
{
    /// <summary>
    /// Shell-supplied folder picker. The default returns null, and PromptOpenFolderAsync does
    /// nothing on null, so without a shell no folder is ever added.
    /// </summary>
    public Func<Task<string?>> PickFolderAsync { get; set; } = () => Task.FromResult<string?>(null);
    /// <summary>
    /// Shell-supplied file picker. The default yields an empty list, so PromptAttachFilesAsync
    /// attaches nothing unless the shell replaces it.
    /// </summary>
    public Func<Task<IReadOnlyList<string>>> PickFilesAsync { get; set; } = () => Task.FromResult<IReadOnlyList<string>>([]);
    /// <summary>
    /// Receives every disposition that must leave the app, such as opening a file in its default
    /// program or revealing it in Explorer. It is a settable delegate, so the launch can be
    /// replaced without touching the routing logic.
    /// </summary>
    public Action<PathOpenDisposition> OnExternalPathDisposition { get; set; } = PathOpener.Execute;
    /// <summary>
    /// Used for http/https chat links and for the recharge page. Both callers ignore the returned
    /// bool.
    /// </summary>
    public Func<string, bool> OpenUrl { get; set; } = PathOpener.OpenWebUrl;
    /// <summary>
    /// Keys compare case-insensitively, matching Windows environment semantics. ChildEnvironment,
    /// CurrentBillingSourceAsync, CheckForUpdatesAsync and the update loop each copy these over
    /// their base environment, so an override wins in every one of them.
    /// </summary>
    public Dictionary<string, string> EnvironmentOverrides { get; } = new(StringComparer.OrdinalIgnoreCase);
    public UpdateService Updates { get; } = new();
    /// <summary>
    /// Changed only by the update service callback (marshalled through Post) and by
    /// SeedUpdateState.
    /// </summary>
    public UpdateState UpdateState { get; private set; } = new UpdateState.Idle();
    /// <summary>
    /// Executable relaunched after a silent install. When the process path is unavailable, it falls
    /// back to an executable in the base directory.
    /// </summary>
    public string AppExePath { get; set; } = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "ZalvaBex.exe");
    public AuthState AuthState { get; set; } = new AuthState.SignedOut();
    /// <summary>
    /// StartDaemonAndRefreshAsync replaces this initial value with the version parsed from the
    /// daemon's user agent. CurrentAppVersion also falls back to it.
    /// </summary>
    public string AgentVersion { get; set; } = "0.162.7";
    public IReadOnlyList<string> DaemonLogs { get; set; } = [];
    /// <summary>
    /// Order matters: started-but-unlisted threads come first, then the daemon listing.
    /// ApplyThreadListing replaces the list wholesale, while local edits patch entries in place.
    /// </summary>
    public List<ThreadSummaryRecord> Threads { get; set; } = [];
    /// <summary>
    /// Only SetSearchQuery and the palette open/close methods change this, so every change raises a
    /// Threads notification.
    /// </summary>
    public string SearchQuery { get; private set; } = "";
    /// <summary>
    /// One session per thread id, created lazily on selection. Daemon notifications for threads
    /// without a session are ignored, except for name updates.
    /// </summary>
    public Dictionary<string, ThreadSession> Sessions { get; } = new();
    public string DraftText { get; set; } = "";
    public IReadOnlyList<AppModelInfo> Models { get; set; } = [];
    public IReadOnlyList<SkillEntry> Skills { get; set; } = [];
    public IReadOnlyList<McpServerStatusEntry> McpServers { get; set; } = [];
    /// <summary>
    /// Composer skill attachments, deduplicated by name. They are cleared when a draft is sent or a
    /// new draft starts.
    /// </summary>
    public List<SkillEntry> AttachedSkills { get; } = [];
    /// <summary>
    /// Composer file attachments, deduplicated case-insensitively. They are cleared when a draft is
    /// sent or a new draft starts.
    /// </summary>
    public List<string> AttachedFiles { get; } = [];
    public IReadOnlyList<FuzzyFileSearchMatch> FileSearchMatches { get; private set; } = [];
    /// <summary>
    /// Current page of expense records. The 1-based page number and the totals come from the server
    /// response through ApplyExpenses.
    /// </summary>
    public IReadOnlyList<ZalvaBex.Workspace.ExpenseRecordItem> ExpenseItems { get; private set; } = [];
    public int ExpensesPage { get; private set; } = 1;
    public int ExpensesTotalPages { get; private set; } = 1;
    public IReadOnlyList<ZalvaBex.Workspace.PurchaseRecordItem> PurchaseItems { get; private set; } = [];
    public int PurchasesPage { get; private set; } = 1;
    public int PurchasesTotalPages { get; private set; } = 1;
    /// <summary>
    /// Full paths of the visible top-level entries in ActiveWorkspace, rebuilt by
    /// ReloadWorkspaceFiles.
    /// </summary>
    public IReadOnlyList<string> WorkspaceFiles { get; private set; } = [];
    /// <summary>
    /// Fallback diff shown when the active session has no turn diff of its own; see
    /// CurrentDiffText.
    /// </summary>
    public string WorkingTreeDiff { get; set; } = "";
    /// <summary>
    /// Accumulated terminal text. HandleNotification trims it to the last 150,000 characters once
    /// it passes 200,000.
    /// </summary>
    public string TerminalOutput { get; set; } = "";
    /// <summary>
    /// Editable buffer for the AGENTS.md of the current scope; CreateOrSaveInstructions writes it
    /// back to disk.
    /// </summary>
    public string InstructionsContent { get; set; } = "";

    // Transient thread state held until the daemon reports the thread in its own listing.
    private readonly HashSet<string> _startedNotListed = [];
    /// <summary>
    /// Threads the daemon has confirmed as resumed. Nothing in this class removes entries, so each
    /// thread is resumed successfully at most once per coordinator.
    /// </summary>
    private readonly HashSet<string> _resumedThreads = [];
    /// <summary>
    /// In-flight background resumes by thread id. ResumeAsync removes its own entry in finally, so
    /// a failed warm resume can be retried later.
    /// </summary>
    private readonly Dictionary<string, Task> _resumeTasks = [];
    /// <summary>
    /// Captured at construction. When present, Post queues work onto it, so the coordinator must be
    /// constructed on the UI thread.
    /// </summary>
    private readonly SynchronizationContext? _ui;
    /// <summary>
    /// Non-null once the background update loop has started; this guards against starting a second
    /// loop.
    /// </summary>
    private CancellationTokenSource? _updateLoop;
    /// <summary>
    /// Fixed handle for the single workspace terminal. Output and exit notifications are matched
    /// against it to tell terminal traffic apart from thread traffic.
    /// </summary>
    private const string TerminalHandle = "jz-workspace-term";
    /// <summary>
    /// Serializes Post callbacks when no synchronization context was captured.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Live preferences object. Mutate it only through UpdateUiState, so each change is saved to
    /// disk and announced.
    /// </summary>
    private readonly UIStateRecord _uiState;

    /// <summary>
    /// Each dependency can be injected, and defaults are built otherwise. Paths must resolve first,
    /// because the UI state, the starting workspace and the cached auth all read files under it.
    /// </summary>
    public AppCoordinator(HomePaths? paths = null, AgentDaemon? daemon = null, AuthManager? auth = null, BillingClient? billing = null)
    {
        // This must be read on the constructing thread before anything hops threads, because Post
        // depends on it.
        _ui = SynchronizationContext.Current;
        Paths = paths ?? HomePaths.Resolve();
        Daemon = daemon ?? new AgentDaemon();
        Auth = auth ?? new AuthManager();
        Billing = billing ?? new BillingClient();
        _uiState = UIStateRecord.Load(Paths.UiStateFile);
        PermissionMode = ComposerPermissionModeExtensions.Parse(_uiState.DefaultPermissionMode);
        var folder = _uiState.LastActiveFolder;
        // A remembered folder that no longer exists falls back to the general workspace. Either
        // way the stored path is normalized.
        ActiveWorkspace = (folder != null && Directory.Exists(folder)) ? NormalizePath(folder) : NormalizePath(Paths.GeneralWorkspaceDir);
        // Directory creation failures are swallowed; later reads cope with a missing folder.
        TryCreateDirectory(ActiveWorkspace);
        Localizer = new JzLocalizer(_uiState.Locale);
        // Hydrate from the cached session so relaunching doesn't flash the login screen while
        // the one-shot bootstrap refresh decides whether the session still works.
        if (AuthManager.CachedSignedInState(Paths, HomePaths.CurrentEnvironment()) is { } cached)
            AuthState = cached;
        else
            IsBootstrappingAuth = true;
        // Keep the persisted preference separately; current daemon models override it in RefreshCatalogsAsync.
        SelectedModel = _uiState.SelectedModel;
        // A reasoning effort is restored only when a model was saved. RefreshCatalogsAsync later
        // validates both against the daemon's model list.
        if (SelectedModel is not null)
            SelectedEffort = _uiState.ModelReasoningEfforts.GetValueOrDefault(SelectedModel);
        // Daemon events may arrive on any thread; Post moves their handling onto the UI context
        // before any state is touched.
        Daemon.EventReceived += ev => Post(() => HandleDaemonEvent(ev));
    }

    public HomePaths Paths { get; }
    public AgentDaemon Daemon { get; }
    public AuthManager Auth { get; }
    public BillingClient Billing { get; }
    /// <summary>
    /// Raised with a flag set. Notify suppresses ChangeArea.None, so callers pass None to persist a
    /// change silently.
    /// </summary>
    public event Action<ChangeArea>? Changed;
    public UIStateRecord UiState => _uiState;
    /// <summary>
    /// Replaced wholesale by SetLocale; text already produced from the old instance is not
    /// refreshed until listeners redraw.
    /// </summary>
    public JzLocalizer Localizer { get; private set; }
    public bool SystemIsDark { get; set; }
    /// <summary>
    /// Set by the start and stop methods and by Started/Stopped daemon events. Many daemon calls
    /// below are skipped while it is false.
    /// </summary>
    public bool IsDaemonRunning { get; set; }
    public string? BannerMessage { get; private set; }
    public BannerTone BannerTone { get; private set; }
    /// <summary>
    /// Every assignment in this class stores a normalized path, so SamePath comparisons and the
    /// IsUsingGeneralWorkspace check are stable.
    /// </summary>
    public string ActiveWorkspace { get; private set; }
    /// <summary>
    /// Null means the composer targets a new draft; SendCurrentDraftAsync creates the thread on the
    /// first send.
    /// </summary>
    public string? ActiveThreadId { get; set; }
    /// <summary>
    /// Effective mode shown in the composer. When a thread is selected it comes from
    /// ResolvedPermissionMode, so a stored per-thread choice wins over the default.
    /// </summary>
    public ComposerPermissionMode PermissionMode { get; set; }
    public string? SelectedModel { get; set; }
    public string? SelectedEffort { get; set; }
    public bool HeaderDetailsExpanded { get; set; }
    public bool InspectorOpen { get; set; }
    public InspectorTab InspectorTab { get; set; }
    /// <summary>
    /// ApplyPathDisposition sets the preview state. PreviewNoticeKey holds a localization key, not
    /// display text.
    /// </summary>
    public ParsedFileReference? SelectedPreview { get; private set; }
    public string? PreviewTextContent { get; private set; }
    public string? PreviewNoticeKey { get; private set; }
    public bool TerminalRunning { get; set; }
    public bool SettingsOpen { get; set; }
    public SettingsTab SettingsTab { get; set; }
    /// <summary>
    /// Holds the enum's default value until SetInstructionsScope is called.
    /// </summary>
    public InstructionsScope InstructionsScope { get; private set; }
    public bool InstructionsExists { get; private set; }

    /// <summary>
    /// Explicit Light or Dark overrides the OS. Any other preference follows SystemIsDark, which
    /// the shell keeps current.
    /// </summary>
    public bool EffectiveIsDark => _uiState.Appearance switch
    {
        AppearancePreference.Light => false,
        AppearancePreference.Dark => true,
        _ => SystemIsDark,
    };

    /// <summary>
    /// The general workspace is the "no project" bucket; path comparison tolerates case and
    /// trailing-separator differences.
    /// </summary>
    public bool IsUsingGeneralWorkspace => SamePath(ActiveWorkspace, Paths.GeneralWorkspaceDir);
    /// <summary>
    /// The general workspace always counts as having instructions, so only real project folders are
    /// checked on disk.
    /// </summary>
    public bool CurrentFolderHasAgentsMd => IsUsingGeneralWorkspace || File.Exists(Path.Combine(ActiveWorkspace, "AGENTS.md"));
    /// <summary>
    /// Null when no thread is selected or its session has not been created yet.
    /// </summary>
    public ThreadSession? ActiveSession => ActiveThreadId is { } id && Sessions.TryGetValue(id, out var s) ? s : null;

    public IReadOnlyList<ThreadSummaryRecord> FilteredThreads
    {
        get
        {
            // A whitespace-only query returns the same Threads list instance, unfiltered.
            var q = SearchQuery.Trim();
            if (q.Length == 0) return Threads;
            // Matches the displayed title (the session title when set) or the working directory,
            // as a case-insensitive substring. For example, query "api" matches a thread in
            // C:\src\api-server even if its title lacks the word.
            return [.. Threads.Where(t => TitleFor(t).Contains(q, StringComparison.OrdinalIgnoreCase)
                || (t.ResolvedCwd?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false))];
        }
    }

    public IReadOnlyList<ThreadSummaryRecord> GeneralThreads
    {
        get
        {
            // The general workspace is excluded here, so threads rooted there always land in the
            // General group.
            var pinned = _uiState.PinnedFolders
                .Where(p => !IsBuiltInNoProject(p))
                .Select(NormalizePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Threads with no cwd, or a cwd outside every pinned project, go to General.
            // Normalizing makes "C:\work\" and "C:\work" compare equal.
            return [.. FilteredThreads.Where(t => t.ResolvedCwd is not { } cwd || !pinned.Contains(NormalizePath(cwd)))];
        }
    }

    public IReadOnlyList<ThreadSummaryRecord> ThreadsInFolder(string folder)
    {
        // Asking for the general workspace returns the whole General group, which also holds
        // threads from unpinned folders.
        if (IsBuiltInNoProject(folder)) return GeneralThreads;
        var target = NormalizePath(folder);
        // This is an exact folder match after normalizing, so threads working in a subfolder of
        // the project are not included.
        return [.. FilteredThreads.Where(t => t.ResolvedCwd is { } cwd && string.Equals(NormalizePath(cwd), target, StringComparison.OrdinalIgnoreCase))];
    }

    public void ApplyThreadListing(IEnumerable<ThreadSummaryRecord> listed)
    {
        // If the daemon lists an id twice, the first occurrence is kept.
        var fresh = listed.DistinctBy(t => t.Id).ToList();
        // Once the daemon lists a started thread, it no longer needs to be held locally.
        _startedNotListed.ExceptWith(fresh.Select(t => t.Id));
        var updated = new List<ThreadSummaryRecord>();
        // Still-unlisted local threads stay ahead of the listing. For example, if thread X is
        // started and a listing arrives that lacks X, X remains first instead of vanishing.
        updated.AddRange(Threads.Where(t => _startedNotListed.Contains(t.Id)));
        updated.AddRange(fresh);
        Threads = updated;
    }

    public void AddStartedThread(ThreadSummaryRecord created)
    {
        // Remove-then-insert keeps exactly one entry, at the top, even if the thread was already
        // known.
        Threads.RemoveAll(t => t.Id == created.Id);
        Threads.Insert(0, created);
        _startedNotListed.Add(created.Id);
    }

    public string TitleFor(ThreadSummaryRecord t)
        => Sessions.TryGetValue(t.Id, out var s) && !string.IsNullOrEmpty(s.Title) ? s.Title : t.DisplayTitle;

    public SessionRunState RunStateFor(ThreadSummaryRecord t)
        => Sessions.TryGetValue(t.Id, out var s) ? s.RunState : SessionRunStateExtensions.FromThreadStatus(t.Status?.Type);

    public IReadOnlyDictionary<string, string> ChildEnvironment()
    {
        // Overrides are applied after sanitizing so they win. The two home variables are set last,
        // so an override can never redirect where the agent and the GUI keep their data.
        var env = AgentDaemon.SanitizedChildEnvironment();
        foreach (var (key, value) in EnvironmentOverrides) env[key] = value;
        env["CODEX_HOME"] = Paths.AgentHome;
        env["ZALVABEX_GUI_HOME"] = Paths.GuiHome;
        return env;
    }

    /// <summary>
    /// Exception types treated as transient daemon or transport failures. Catch filters throughout
    /// this class use IsRecoverable, so any other exception propagates to the caller.
    /// </summary>
    private static readonly Type[] RecoverableRpcErrors =
    [
        typeof(RpcErrorException),
        typeof(TimeoutException),
        typeof(TransportTimeoutException),
        typeof(TransportClosedException),
        typeof(AgentNotRunningException),
    ];

    /// <summary>
    /// IsInstanceOfType also matches subclasses of the listed types.
    /// </summary>
    private static bool IsRecoverable(Exception ex) => RecoverableRpcErrors.Any(t => t.IsInstanceOfType(ex));

    public async Task BootstrapAsync()
    {
        // The progress callback posts intermediate states to the UI context, and the awaited
        // result is the final state. An exception from detection propagates after the finally
        // block, which skips the daemon start and the update checks below.
        try { AuthState = await Auth.DetectAsync(ResolveJzBinary(), ChildEnvironment(), t => Post(() => { AuthState = t; Notify(ChangeArea.Auth); })); }
        // The flag clears once detection ends, failed or not, so the shell leaves its loading
        // view and a failure reaches the sign-in screen as a banner.
        finally { IsBootstrappingAuth = false; Notify(ChangeArea.Auth); }
        // The daemon and billing are touched only when signed in. Their recoverable failures
        // become a banner or a billing error and never fail bootstrap.
        if (AuthState is AuthState.SignedIn)
        {
            try { await StartDaemonAndRefreshAsync(); }
            catch (Exception ex) when (IsRecoverable(ex)) { ShowBanner(ex.Message, BannerTone.Warning); }
            try { await RefreshBillingAsync(); }
            catch (Exception ex) when (IsRecoverable(ex)) { BillingError = new BillingClientException(BillingErrorKind.Unreachable); }
        }
        // Fire-and-forget check, not marked manual. The background loop below adds periodic
        // checks.
        _ = CheckForUpdatesAsync(false);
        StartBackgroundUpdateLoopIfNeeded();
    }

    /// <summary>
    /// Interactive sign-in: stops any running daemon, runs the auth flow, and on success starts the
    /// daemon and loads billing.
    /// </summary>
    public async Task StartCaldanoSignInAsync()
    {
        var env = ChildEnvironment();
        // SigningIn with no URL shows a waiting state until OnAuthorizeUrlReceived supplies the
        // authorize link.
        AuthState = new AuthState.SigningIn(null);
        Notify(ChangeArea.Auth);
        try
        {
            var binary = ResolveJzBinary();
            // The daemon is started again only after a successful sign-in, so a failed or
            // cancelled sign-in leaves it stopped.
            if (Daemon.IsRunning)
            {
                await Daemon.StopAsync();
                IsDaemonRunning = false;
            }

            this.AuthState = await Auth.SignInAsync(binary, env, OnAuthorizeUrlReceived);
            Notify(ChangeArea.Auth);
            if (AuthState is AuthState.SignedIn)
            {
                await StartDaemonAndRefreshAsync();
                await RefreshBillingAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns to signed-out without showing a banner.
            this.AuthState = new AuthState.SignedOut();
            Notify(ChangeArea.Auth);
        }
        catch (Exception ex) when (ex is AuthException or AgentNotRunningException or AgentBinaryNotFoundException
            or ZalvaBex.Protocol.RpcErrorException or ZalvaBex.Protocol.TransportTimeoutException
            or ZalvaBex.Protocol.TransportClosedException)
        {
            // The listed auth, binary and transport failures become Failed plus a warning banner;
            // any other exception propagates.
            this.AuthState = new AuthState.Failed(ex.Message);
            Notify(ChangeArea.Auth);
            ShowBanner(ex.Message, BannerTone.Warning);
        }
    }

    /// <summary>
    /// May be called from a background thread, so the state change is posted to the UI context.
    /// </summary>
    private void OnAuthorizeUrlReceived(string url) => Post(() =>
    {
        JzTrace.Log("signin: authorize url received, state=" + AuthState.GetType().Name);
        // A URL arriving after the flow ended or was cancelled is ignored, so a late callback
        // cannot bring the sign-in screen back.
        if (AuthState is AuthState.SigningIn)
        {
            AuthState = new AuthState.SigningIn(url);
            Notify(ChangeArea.Auth);
        }
    });

    public void CancelSignIn()
    {
        Auth.CancelSignIn();
        // The state is set to signed-out immediately rather than waiting for the cancelled sign-in
        // call to return.
        this.AuthState = new AuthState.SignedOut();
        Notify(ChangeArea.Auth);
    }

    public async Task SignOutAsync()
    {
        // Best-effort: the daemon can be in any state (signed out, crashed, ...) and signing out
        // must still clear the local session.
        try
        {
            await Auth.SignOutAsync(ResolveJzBinary(), ChildEnvironment());
        }
        catch (AgentBinaryNotFoundException)
        {
            // Nothing to ask; still clear local UI state below.
        }
        // The daemon is stopped after the sign-out call, and the running flag is cleared to match.
        await Daemon.StopAsync();
        IsDaemonRunning = false;
        AuthState = new AuthState.SignedOut();
        SettingsOpen = false;
        // Auth, daemon and settings all changed at once, so every area is refreshed.
        Notify(ChangeArea.All);
    }

    public async Task StartDaemonAndRefreshAsync()
    {
        // Binary resolution can throw before the daemon is touched, and that exception reaches the
        // caller.
        var binary = ResolveJzBinary();
        var response = await Daemon.StartAsync(binary, ActiveWorkspace, ChildEnvironment(), AgentVersion);
        IsDaemonRunning = true;
        // Version parsing example: user agent "agent/1.2.3 (Windows)" yields "1.2.3 (Windows)"
        // after the first slash, and splitting on spaces gives "1.2.3". With no slash, or an empty
        // first token, AgentVersion stays unchanged.
        var slash = response.UserAgent.IndexOf('/');
        if (slash >= 0)
        {
            var parsed = response.UserAgent[(slash + 1)..].Split(' ')[0];
            if (parsed.Length > 0) AgentVersion = parsed;
        }
        Notify(ChangeArea.Daemon);
        // Catalog loading follows immediately, so a started daemon always brings fresh models,
        // skills, threads and MCP status.
        await RefreshCatalogsAsync();
    }

    public async Task RefreshCatalogsAsync()
    {
        // All four requests start before any await, so they run concurrently. Each falls back to
        // an empty list on a recoverable error, so one failing call does not block the others.
        var model = SafeAsync(() => Daemon.ListModelsAsync(), (IReadOnlyList<AppModelInfo>)[]);
        var skills = SafeAsync(() => Daemon.ListSkillsAsync(), (IReadOnlyList<SkillEntry>)[]);
        var threads = SafeAsync(() => Daemon.ListThreadsAsync(100), (IReadOnlyList<ThreadSummaryRecord>)[]);
        var mcp = SafeAsync(() => Daemon.ListMcpStatusesAsync(), (IReadOnlyList<McpServerStatusEntry>)[]);
        Models = await model;
        // If the daemon offers no models, the saved selection is left as it was.
        if (Models.Count > 0)
        {
            // Keep the user's explicit choice when it's still available (including models that
            // need a paid plan to show up); only otherwise fall back to config / default.
            var cur = SelectedModel;
            // The saved selection survives only if the daemon still offers that exact model id.
            var valid = cur is not null && Models.Any(m => m.Model == cur) ? cur : null;
            // The config's "model" key is consulted only when the current choice is no longer
            // offered; a failed config read is treated as having no configured model.
            var configured = valid is null
                ? Json.Str(await SafeAsync(async () => await Daemon.ReadConfigAsync(), null), "model")
                : null;
            // Choice order: current valid selection, then the configured model if it is listed,
            // then the model flagged default, then the first model. For example, if saved "a" is
            // gone and config says "b", which is listed, "b" is chosen.
            var chosen = valid ?? DefaultModel(Models, Models.Any(m => m.Model == configured) ? configured : null);
            if (chosen is not null)
                SelectModel(chosen, effort: valid is not null ? SelectedEffort : null);
        }
        Skills = await skills;
        // The thread listing merges with started-but-unlisted threads rather than replacing them.
        ApplyThreadListing(await threads);
        McpServers = await mcp;
        // Snapshot of the daemon's recent stderr for the settings log view.
        DaemonLogs = Daemon.RecentStderr;
        ReloadWorkspaceFiles();
        Notify(ChangeArea.All);
    }

    /// <summary>
    /// A non-empty configured id is returned as is, even if unlisted, so callers filter it first.
    /// With no configured id it picks the default-flagged model, then the first, or null for an
    /// empty list.
    /// </summary>
    public static string? DefaultModel(IReadOnlyList<AppModelInfo> models, string? configured)
        => string.IsNullOrEmpty(configured)
            ? models.FirstOrDefault(m => m.IsDefault is true)?.Model ?? models.FirstOrDefault()?.Model : configured;

    public async Task RestartDaemonAsync()
    {
        // A failure while stopping propagates. Only failures during the restart become a banner.
        await Daemon.StopAsync();
        IsDaemonRunning = false;
        try { await StartDaemonAndRefreshAsync(); }
        catch (Exception ex) when (IsRecoverable(ex)) { ShowBanner(ex.Message, BannerTone.Warning); }
    }

    public void UpdateUiState(Action<UIStateRecord> mutate, ChangeArea area = ChangeArea.None)
    {
        // Order is mutate, save, notify. A failed save shows a warning banner but keeps the
        // in-memory change, and the notification is still raised.
        mutate(_uiState);
        try { _uiState.Save(Paths.UiStateFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowBanner(ex.Message, BannerTone.Warning);
        }
        Notify(area);
    }

    public void SetAppearance(AppearancePreference pref)
        => UpdateUiState(s => s.Appearance = pref, ChangeArea.Appearance);
    
    public void SetLocale(SupportedLocale locale)
    {
        // The localizer is replaced before UpdateUiState raises All, so listeners redraw in the
        // new language.
        Localizer = new JzLocalizer(locale);
        UpdateUiState(s => s.Locale = locale, ChangeArea.All);
    }
    public void SetSidebarCollapsed(bool collapsed)
        => UpdateUiState(s => s.SidebarCollapsed = collapsed, ChangeArea.Appearance);

    public void SetSearchQuery(string q)
    {
        SearchQuery = q;
        Notify(ChangeArea.Threads);
    }

    public void AddProjectFolder(string folder)
    {
        var norm = NormalizePath(folder);
        // The general workspace is never pinned and duplicates are skipped, but the folder is
        // selected in every case.
        if (!IsBuiltInNoProject(norm) && !_uiState.PinnedFolders.Any(p => SamePath(p, norm)))
            UpdateUiState(s => s.PinnedFolders.Add(norm));
        SelectWorkspaceFolder(norm);
    }

    public IReadOnlyList<string> SortedProjectFolders
    {
        get
        {
            // Pinned-to-top projects come first. Each group keeps its PinnedFolders order.
            var folders = _uiState.PinnedFolders.Where(p => !IsBuiltInNoProject(p)).ToList();
            var sorted = new List<string>();
            sorted.AddRange(folders.Where(IsProjectPinnedToTop));
            sorted.AddRange(folders.Where(p => !IsProjectPinnedToTop(p)));
            return sorted;
        }
    }

    public bool IsProjectPinnedToTop(string folder)
        => _uiState.FavoriteProjects.Any(f => SamePath(f, folder));

    public void TogglePinProjectToTop(string folder)
    {
        var norm = NormalizePath(folder);
        UpdateUiState(s =>
        {
            // RemoveAll returns 0 when the project is not a favorite, so the toggle adds it;
            // otherwise every matching entry is removed.
            if (s.FavoriteProjects.RemoveAll(f => SamePath(f, norm)) == 0)
                s.FavoriteProjects.Add(norm);
        }, ChangeArea.Threads | ChangeArea.Session);
    }

    public string ProjectDisplayName(string folder)
    {
        // The general workspace always shows the localized "no project" label, and aliases are
        // never consulted for it.
        if (IsBuiltInNoProject(folder)) return Localizer.T("sidebar_noProject");
        var norm = NormalizePath(folder);
        // FirstOrDefault on the dictionary yields a default pair with a null Value when nothing
        // matches, so the null-conditional falls through to the folder name.
        var alias = _uiState.ProjectAliases.FirstOrDefault(kv => SamePath(kv.Key, norm)).Value?.Trim();
        if (!string.IsNullOrEmpty(alias)) return alias;
        var leaf = Path.GetFileName(norm);
        // Falls back to the whole normalized path when it has no file-name part.
        return leaf.Length > 0 ? leaf : norm;
    }

    public void RenameProjectAlias(string folder, string newName)
    {
        var norm = NormalizePath(folder);
        var trimmed = newName.Trim();
        UpdateUiState(s =>
        {
            // Every key equal under SamePath is removed, so differently spelled keys for the same
            // folder do not linger.
            var aliasKeysToNuke = s.ProjectAliases.Keys.Where(k => SamePath(k, norm)).ToList();
            foreach (var k in aliasKeysToNuke) s.ProjectAliases.Remove(k);
            // An empty name, or one equal to the folder name, clears the alias instead of storing
            // a redundant one. For example, renaming C:\src\api to "api" leaves no alias.
            if (trimmed.Length > 0 && trimmed != Path.GetFileName(norm))
                s.ProjectAliases[norm] = trimmed;
        }, ChangeArea.Threads | ChangeArea.Session);
    }

    public void RemoveProjectFolder(string folder)
    {
        var norm = NormalizePath(folder);
        UpdateUiState(s =>
        {
            s.PinnedFolders.RemoveAll(p => SamePath(p, norm));
            s.FavoriteProjects.RemoveAll(p => SamePath(p, norm));
            foreach (var k in s.ProjectAliases.Keys.Where(k => SamePath(k, norm)).ToList())
                s.ProjectAliases.Remove(k);
        }, ChangeArea.Threads);
        // Removing the active project moves the workspace back to the general folder.
        if (SamePath(ActiveWorkspace, norm)) UseGeneralWorkspace();
    }

    public bool SearchPaletteOpen { get; private set; }
    public void OpenSearchPalette()
    {
        // Both opening and closing clear the query, so the sidebar list is unfiltered after the
        // palette closes.
        SearchQuery = "";
        SearchPaletteOpen = true;
        Notify(ChangeArea.Threads | ChangeArea.Settings);
    }

    public void CloseSearchPalette()
    {
        SearchPaletteOpen = false;
        SearchQuery = "";
        Notify(ChangeArea.Threads | ChangeArea.Settings);
    }

    public string? ProjectFolderFor(ThreadSummaryRecord t)
    {
        if (t.ResolvedCwd is not { } cwd) return null;
        // Returns the pinned entry as stored, or null when the cwd is missing, unpinned or the
        // general workspace.
        return _uiState.PinnedFolders.FirstOrDefault(p => !IsBuiltInNoProject(p) && SamePath(p, cwd));
    }

    /// <summary>
    /// The token being typed after the last whitespace, if it is a bare slash command or `@`
    /// mention. Once a space lands this stops matching.
    /// </summary>
    public static ComposerInlineTrigger? ParseTrailingComposerTrigger(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Walks back to the start of the trailing non-whitespace token. For example, "fix @src/ma"
        // stops at '@' and gives a Mention with query "src/ma".
        var idx = text.Length;
        while (idx > 0 && !char.IsWhiteSpace(text[idx - 1])) idx--;
        // Text that ends in whitespace has no trailing token.
        if (idx >= text.Length) return null;
        var marker = text[idx];
        var query = text[(idx + 1)..];
        // A second slash in the query disqualifies the token, so "run /a/b" is read as a path, not
        // a slash command.
        if (marker == '/' && !query.Contains('/'))
            return new ComposerInlineTrigger(ComposerTriggerKind.Slash, query, idx);
        if (marker == '@' && !query.Contains('@'))
            return new ComposerInlineTrigger(ComposerTriggerKind.Mention, query, idx);
        return null;
    }

    /// <summary>Replaces the trailing trigger token with <paramref name="replacement"/> outright.</summary>
    public static string ReplaceTrigger(string text, ComposerInlineTrigger trigger, string replacement)
        => text[..trigger.Start] + replacement;

    public async Task PromptOpenFolderAsync()
    {
        var folder = await PickFolderAsync();
        // A cancelled pick (null) changes nothing.
        if (folder is not null) AddProjectFolder(folder);
    }

    public void SelectWorkspaceFolder(string folder)
    {
        // Normalized and created if missing before anything reads the folder.
        ActiveWorkspace = NormalizePath(folder);
        TryCreateDirectory(ActiveWorkspace);
        // The general workspace is saved as null, so a relaunch falls back to the general folder.
        // The check reads the ActiveWorkspace just assigned above.
        UpdateUiState(s => s.LastActiveFolder = IsUsingGeneralWorkspace ? null : ActiveWorkspace);
        ReloadWorkspaceFiles();
        // Project-scoped instructions point at the new folder's AGENTS.md, so they must be
        // reloaded.
        LoadInstructionsForActiveScope();
        Notify(ChangeArea.All);
    }

    public void UseGeneralWorkspace() => SelectWorkspaceFolder(Paths.GeneralWorkspaceDir);

    public void StartNewDraftThread(string? folder = null)
    {
        if (folder is not null) SelectWorkspaceFolder(folder);
        // Clearing the thread id makes the next send create a thread. The mode resets to the saved
        // default.
        ActiveThreadId = null;
        PermissionMode = ResolvedPermissionMode(null);
        DraftText = "";
        AttachedSkills.Clear();
        AttachedFiles.Clear();
        Notify(ChangeArea.Threads | ChangeArea.Session | ChangeArea.Composer);
    }

    public async Task SelectThreadAsync(ThreadSummaryRecord record)
    {
        ActiveThreadId = record.Id;
        // The thread's stored mode is restored before anything is drawn.
        PermissionMode = ResolvedPermissionMode(record.Id);
        if (record.ResolvedCwd is { } cwd)
        {
            // Unlike SelectWorkspaceFolder, this neither saves LastActiveFolder nor reloads
            // instructions.
            ActiveWorkspace = NormalizePath(cwd);
            ReloadWorkspaceFiles();
        }
        if (!Sessions.TryGetValue(record.Id, out var session))
        {
            // A new session takes the listed title and the current workspace as its cwd.
            session = new ThreadSession(record.Id, record.DisplayTitle, ActiveWorkspace);
            Sessions[record.Id] = session;
        }
        // Notifying before the history load lets the UI switch threads immediately.
        Notify(ChangeArea.Threads | ChangeArea.Session | ChangeArea.Composer | ChangeArea.Inspector);
        // History loads only into an empty, idle session while the daemon runs, so live streamed
        // turns are never overwritten.
        if (session.Turns.Count == 0 && IsDaemonRunning && session.RunState == SessionRunState.Idle)
        {
            session.IsLoadingHistory = true;
            Notify(ChangeArea.Session);
            // HydrateTurns itself also does nothing if turns arrived while the read was in flight.
            try { HydrateTurns(session, await Daemon.ReadThreadAsync(record.Id, includeTurns: true)); }
            catch (Exception ex) when (IsRecoverable(ex)) { ShowBanner(ex.Message, BannerTone.Warning); }
            finally
            {
                session.IsLoadingHistory = false;
                Notify(ChangeArea.Session | ChangeArea.Threads);
            }
        }
        // The resume runs in the background, so later reverts rarely have to wait for it.
        if (IsDaemonRunning)
            WarmResumeInBackground(record.Id, session.Cwd);
    }

    private void WarmResumeInBackground(string threadId, string cwd)
    {
        // At most one resume per thread. The task is stored so EnsureThreadResumedAsync can await
        // it instead of issuing a second resume.
        if (_resumedThreads.Contains(threadId) || _resumeTasks.ContainsKey(threadId))
            return;

        _resumeTasks[threadId] = ResumeAsync(threadId, cwd);
    }

    private async Task ResumeAsync(string threadId, string cwd)
    {
        try
        {
            // Turns are excluded because history is loaded separately through ReadThreadAsync.
            await Daemon.ResumeThreadAsync(threadId, cwd, excludeTurns: true);
            _resumedThreads.Add(threadId);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            // Ignore errors; EnsureThreadResumedAsync retries the resume when it is needed.
        }
        finally
        {
            _resumeTasks.Remove(threadId);
        }
    }

    private async Task EnsureThreadResumedAsync(string threadId, string cwd)
    {
        if (_resumedThreads.Contains(threadId))
            return;

        // Awaits a pending warm resume first. If that one failed, a fresh resume is issued below,
        // and its failure propagates to the caller's catch.
        if (_resumeTasks.TryGetValue(threadId, out var pending))
        {
            await pending;
            if (_resumedThreads.Contains(threadId))
                return;
        }

        await Daemon.ResumeThreadAsync(threadId, cwd, excludeTurns: true);
        _resumedThreads.Add(threadId);
    }

    public async Task RenameThreadAsync(string id, string newTitle)
    {
        var trimmed = newTitle.Trim();
        // A blank name is ignored entirely, including the manual-rename mark.
        if (trimmed.Length == 0) return;
        // Manual renames are sticky: the auto-title pipeline will never overwrite this title.
        MarkManuallyRenamed(id);
        // The title is applied locally before the daemon call, so the UI updates even when the
        // daemon is down.
        ApplyThreadTitleLocally(id, trimmed);
        if (!IsDaemonRunning) return;
        try
        {
            await Daemon.RenameThreadAsync(id, trimmed);
            // Re-listing picks up the name exactly as the daemon stored it.
            ApplyThreadListing(await Daemon.ListThreadsAsync(100));
        }
        catch (Exception ex) when (IsRecoverable(ex)) { ShowBanner(ex.Message, BannerTone.Warning); }
        Notify(ChangeArea.Threads);
    }

    public async Task DeleteThreadAsync(string id)
    {
        // Local state goes first regardless of the daemon. A failed daemon delete shows a banner,
        // but the thread stays removed locally until a listing returns it.
        Threads.RemoveAll(t => t.Id == id);
        _startedNotListed.Remove(id);
        Sessions.Remove(id);
        ForgetAutoTitle(id);
        // The per-thread permission mode is dropped from saved state along with the thread.
        UpdateUiState(s => s.ThreadPermissionModes.Remove(id));
        if (ActiveThreadId == id)
        {
            ActiveThreadId = null;
            PermissionMode = ResolvedPermissionMode(null);
        }
        Notify(ChangeArea.Threads | ChangeArea.Session | ChangeArea.Composer);
        if (!IsDaemonRunning) return;
        try { await Daemon.DeleteThreadAsync(id); }
        catch (Exception ex) when (IsRecoverable(ex)) { ShowBanner(ex.Message, BannerTone.Warning); }
    }

    /// <summary>
    /// Order is skills, then files, then text. Image extensions become LocalImage parts, and other
    /// files become a Mention named by the file name. Example: skill "lint", files a.png and b.cs,
    /// prompt "go" give Skill, LocalImage, Mention("b.cs"), Text("go").
    /// </summary>
    public static List<TurnInputPart> BuildInputParts(string promptText, IEnumerable<SkillEntry> skills, IEnumerable<string> files)
    {
        var parts = new List<TurnInputPart>();
        foreach (var skill in skills) parts.Add(new TurnInputPart.Skill(skill.Name, skill.Path));
        foreach (var file in files)
            parts.Add(PathOpener.InlineImageExtensions.Contains(PathOpener.Ext(file))
                ? new TurnInputPart.LocalImage(file)
                : new TurnInputPart.Mention(Path.GetFileName(file), file));
        if (promptText.Length > 0) parts.Add(new TurnInputPart.Text(promptText));
        return parts;
    }

    public async Task SendCurrentDraftAsync()
    {
        var prompt = DraftText.Trim();
        // Copies are taken before any await, so composer edits made during thread creation do not
        // change this send.
        var skills = AttachedSkills.ToList();
        var files = AttachedFiles.ToList();
        // With nothing to send, no daemon, or no sign-in, the draft is left untouched.
        if (prompt.Length == 0 && skills.Count == 0 && files.Count == 0) return;
        if (!IsDaemonRunning || AuthState is not AuthState.SignedIn) return;

        // This value is saved as the new thread's mode below; turn submission itself reads
        // PermissionMode.
        var mode = ActiveThreadId is null ? PermissionMode : ResolvedPermissionMode(ActiveThreadId);
        if (ActiveThreadId is null)
        {
            try
            {
                var created = await Daemon.StartThreadAsync(ActiveWorkspace, SelectedModel);
                AddStartedThread(created);
                UpdateUiState(s => s.ThreadPermissionModes[created.Id] = ComposerPermissionModeExtensions.Raw(mode));
                // Selecting the new thread creates its session and starts a warm resume. The
                // synthetic "started" notification seeds the session title.
                await SelectThreadAsync(created);
                var selected = Sessions.GetValueOrDefault(created.Id);
                selected?.ApplyNotification("started", new JsonObject { ["title"] = created.DisplayTitle });
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                ShowBanner(ex.Message, BannerTone.Warning);
                return;
            }
        }

        // The draft is cleared only once a target session exists.
        if (ActiveSession is not { } session) return;
        DraftText = "";
        AttachedSkills.Clear();
        AttachedFiles.Clear();
        await SubmitTurnAsync(session, prompt, skills, files);
    }

    private async Task SubmitTurnAsync(ThreadSession session, string prompt, IReadOnlyList<SkillEntry> skills, IReadOnlyList<string> files)
    {
        // The user turn appears before the daemon accepts it. On a recoverable failure the session
        // marks that turn failed instead of showing a banner.
        session.AppendOptimisticUserTurn(prompt, files);
        Notify(ChangeArea.Threads | ChangeArea.Session);
        try
        {
            await Daemon.StartTurnAsync(session.ThreadId, BuildInputParts(prompt, skills, files), SelectedModel, SelectedEffort, PermissionMode);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            session.MarkTurnFailed(ex.Message);
            Notify(ChangeArea.Threads | ChangeArea.Session);
        }
    }

    public async Task InterruptActiveTurnAsync()
    {
        // Does nothing without a session that has an active turn id.
        if (ActiveSession is not { } session || session.ActiveTurnId is not { } turnId) return;
        try { await Daemon.InterruptTurnAsync(session.ThreadId, turnId); }
        catch (Exception ex) when (IsRecoverable(ex)) { ShowBanner(ex.Message, BannerTone.Warning); }
    }

    public async Task RetryTurnAsync(ConversationTurnModel turn)
    {
        // A retry is refused while a turn is running.
        if (ActiveSession is not { } s || s.RunState == SessionRunState.Running) return;
        var text = turn.UserText;
        var files = turn.Attachments.ToList();
        try
        {
            await EnsureThreadResumedAsync(s.ThreadId, s.Cwd);
            // Turns whose id starts with "pending-" are optimistic and unknown to the daemon, so
            // only confirmed turns are reverted on the daemon side; the local session is reverted
            // in both cases.
            var pending = turn.TurnId.StartsWith("pending-", StringComparison.Ordinal);
            if (!pending && s.TurnIds.Contains(turn.TurnId))
                await Daemon.RevertThreadAsync(s.ThreadId, turn.TurnId);
        }
        catch (Exception ex) when (IsRecoverable(ex)) { ShowBanner(ex.Message, BannerTone.Warning); return; }
        s.RevertFromTurn(turn.TurnId);
        // The retried turn resends the original text and attachments, but no skills.
        await SubmitTurnAsync(s, text, [], files);
    }

    public async Task RewindToTurnAsync(string turnId)
    {
        if (ActiveSession is not { } s) return;
        try
        {
            await EnsureThreadResumedAsync(s.ThreadId, s.Cwd);
            // The daemon revert must succeed before the local revert. On failure the session is
            // unchanged and a banner appears.
            await Daemon.RevertThreadAsync(s.ThreadId, turnId);
            s.RevertFromTurn(turnId);
            Notify(ChangeArea.Threads | ChangeArea.Session);
        }
        catch (Exception ex) when (IsRecoverable(ex)) { ShowBanner(ex.Message, BannerTone.Warning); }
    }

    /// <summary>
    /// Builds the wire result for an approval request: the decision for command/file-change
    /// approvals, the full requested permission profile (or an empty grant) for permission
    /// requests, and action "accept"/"decline" for MCP elicitations.
    /// </summary>
    public static JsonNode ApprovalResult(PendingInteractiveRequest req, bool allow) => req.Kind switch
    {
        InteractiveRequestKind.CommandApproval or InteractiveRequestKind.FileChangeApproval
            => new JsonObject { ["decision"] = allow ? "accept" : "decline" },
        InteractiveRequestKind.PermissionsApproval
            => new JsonObject { ["permissions"] = (allow ? req.Params["permissions"]?.DeepClone() : null) ?? new JsonObject() },
        InteractiveRequestKind.McpElicitation
            => new JsonObject { ["action"] = allow ? "accept" : "decline" },
        _ => new JsonObject(),
    };

    public static JsonNode QuestionAnswersResult(IReadOnlyDictionary<string, IReadOnlyList<string>> answers)
    {
        var byQuestion = new JsonObject();
        foreach (var (id, values) in answers)
            byQuestion[id] = new JsonObject { ["answers"] = new JsonArray([.. values.Select(s => JsonValue.Create(s))]) };
        return new JsonObject { ["answers"] = byQuestion };
    }

    public Task RespondApprovalAsync(PendingInteractiveRequest req, bool allow) => RespondAsync(req, ApprovalResult(req, allow));
    public Task RespondQuestionsAsync(PendingInteractiveRequest req, IReadOnlyDictionary<string, IReadOnlyList<string>> answers)
        => RespondAsync(req, QuestionAnswersResult(answers));

    private async Task RespondAsync(PendingInteractiveRequest req, JsonNode result)
    {
        // The request is marked resolved locally even when the daemon response fails, so the
        // prompt disappears while a banner reports the error.
        try { await Daemon.RespondToInteractiveAsync(req.RpcId, result); }
        catch (Exception ex) when (IsRecoverable(ex)) { ShowBanner(ex.Message, BannerTone.Warning); }
        // Routed to the request's own session, or to the active session when the thread id is
        // missing or unknown.
        var thread = req.ThreadId is { } tid && Sessions.TryGetValue(tid, out var ts) ? ts : ActiveSession;
        thread?.MarkInteractiveResolved(req.RpcId);
        Notify(ChangeArea.Threads | ChangeArea.Session);
    }

    public void AttachSkill(SkillEntry skill)
    {
        // Skills are deduplicated by exact name.
        if (!AttachedSkills.Any(s => s.Name == skill.Name)) AttachedSkills.Add(skill);
        Notify(ChangeArea.Composer);
    }

    public void DetachSkill(string name)
    {
        AttachedSkills.RemoveAll(s => s.Name == name);
        Notify(ChangeArea.Composer);
    }

    public void AttachFile(string path)
    {
        // Files are deduplicated case-insensitively; Notify fires even for a duplicate.
        if (!AttachedFiles.Contains(path, StringComparer.OrdinalIgnoreCase)) AttachedFiles.Add(path);
        Notify(ChangeArea.Composer);
    }

    public void DetachFile(string path)
    {
        AttachedFiles.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
        Notify(ChangeArea.Composer);
    }

    public async Task PromptAttachFilesAsync()
    {
        foreach (var f in await PickFilesAsync()) AttachFile(f);
    }

    public async Task UpdateFuzzyFileSearchAsync(string query)
    {
        // With the daemon down, the previous matches are left in place.
        if (!IsDaemonRunning) return;
        try { FileSearchMatches = await Daemon.FuzzyFileSearchAsync(query, ActiveWorkspace); }
        catch (Exception ex) when (IsRecoverable(ex)) { FileSearchMatches = []; }
        Notify(ChangeArea.Composer);
    }

    public void SetInspector(bool open, InspectorTab? tab = null)
    {
        InspectorOpen = open;
        // A null tab keeps the current one.
        if (tab is { } t) InspectorTab = t;
        Notify(ChangeArea.Inspector | ChangeArea.Appearance);
    }

    public async Task OpenTurnChangesInspectorAsync()
    {
        SetInspector(true, InspectorTab.Changes);
        if (!IsDaemonRunning) return;
        // The working-tree diff is fetched only when the daemon runs; a recoverable failure
        // empties it.
        try { WorkingTreeDiff = await Daemon.GitDiffAsync(ActiveWorkspace); }
        catch (Exception ex) when (IsRecoverable(ex)) { WorkingTreeDiff = ""; }
        Notify(ChangeArea.Inspector);
    }

    public string CurrentDiffText
    {
        get
        {
            // Only a non-empty turn diff from the active session wins; otherwise the working-tree
            // diff is shown.
            if (ActiveSession is { LatestDiffText: { Length: > 0 } d }) return d;
            return WorkingTreeDiff;
        }
    }

    /// <summary>Handles a chat body link click.</summary>
    public void HandleChatFileLink(string rawLink)
    {
        // Web links go straight to the browser; everything else is classified relative to the
        // workspace.
        if (rawLink.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || rawLink.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            OpenUrl(rawLink);
            return;
        }
        var disp = PathOpener.ClassifyChatLink(rawLink, ActiveWorkspace);
        // Inline-previewable images and videos open in the media viewer instead of the inspector.
        if (disp is PathOpenDisposition.PreviewInline p
            && (PathOpener.InlineImageExtensions.Contains(PathOpener.Ext(p.Reference.ResolvedPath))
                || PathOpener.InlineVideoExtensions.Contains(PathOpener.Ext(p.Reference.ResolvedPath))))
        {
            OpenMediaViewer(p.Reference.ResolvedPath);
            return;
        }
        ApplyPathDisposition(disp);
    }

    /// <summary>
    /// Files picked in the workspace list use the same classification as chat links.
    /// </summary>
    public void SelectWorkspaceFileForPreview(string path) => ApplyPathDisposition(PathOpener.ClassifyChatLink(path, ActiveWorkspace));

    public void OpenPreviewInDefaultApp()
    {
        // Uses the explicit-open classification rather than the chat-link one.
        if (SelectedPreview is { } p) OnExternalPathDisposition(PathOpener.ClassifyExplicitOpen(p.ResolvedPath));
    }

    public void RevealInExplorer(string path) => OnExternalPathDisposition(new PathOpenDisposition.RevealedInsteadOfExecuting(path));

    public void ApplyPathDisposition(PathOpenDisposition disp)
    {
        // Reset first, so text or a notice from a previous selection does not carry over.
        PreviewNoticeKey = null;
        PreviewTextContent = null;
        switch (disp)
        {
            case PathOpenDisposition.PreviewInline p:
                SelectedPreview = p.Reference;
                var ext = PathOpener.Ext(p.Reference.ResolvedPath);
                // Non-media files are read whole as text; an IO or access error leaves the content
                // null.
                if (!PathOpener.InlineImageExtensions.Contains(ext) && !PathOpener.InlineVideoExtensions.Contains(ext))
                {
                    try { PreviewTextContent = File.ReadAllText(p.Reference.ResolvedPath); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { PreviewTextContent = null; }
                }
                InspectorTab = InspectorTab.Files;
                InspectorOpen = true;
                break;
            case PathOpenDisposition.OpenInDefaultApp o:
                OnExternalPathDisposition(o);
                break;
            case PathOpenDisposition.RevealedInsteadOfExecuting r:
                // The blocked path is selected with a notice and also revealed externally instead
                // of being run.
                PreviewNoticeKey = "inspector_execBlockedNotice";
                SelectedPreview = new ParsedFileReference(r.Path, null, null);
                InspectorTab = InspectorTab.Files;
                InspectorOpen = true;
                OnExternalPathDisposition(r);
                break;
            case PathOpenDisposition.Missing m:
                // A missing path only shows a banner; the previous preview stays selected.
                ShowBanner(Localizer.T("inspector_missingPathNotice", "path", m.Path), BannerTone.Warning);
                break;
        }
        // Notifies even when only a banner changed.
        Notify(ChangeArea.Inspector | ChangeArea.Appearance);
    }

    public void ReloadWorkspaceFiles()
    {
        try
        {
            var dir = new DirectoryInfo(ActiveWorkspace);
            // Lists top-level entries only, files and folders alike, skipping dot-names and hidden
            // items, sorted case-insensitively. A missing folder or an IO/access failure yields an
            // empty list.
            WorkspaceFiles = dir.Exists
                ? [.. dir.EnumerateFileSystemInfos()
                    .Where(i => !i.Name.StartsWith('.') && !i.Attributes.HasFlag(FileAttributes.Hidden))
                    .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(i => i.FullName)]
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            WorkspaceFiles = [];
        }
    }

    public async Task StartWorkspaceTerminalAsync()
    {
        if (!IsDaemonRunning) return;
        try
        {
            await Daemon.SpawnTerminalAsync(TerminalHandle, ActiveWorkspace);
            TerminalRunning = true;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            // Spawn failures are appended to the terminal output as a bracketed line instead of a
            // banner.
            TerminalOutput += $"\n[{ex.Message}]\n";
        }
        Notify(ChangeArea.Inspector);
    }

    public async Task SendTerminalLineAsync(string command)
    {
        if (command.Length == 0) return;
        // Starts the terminal lazily. If that start fails, the write is still attempted and its
        // error appended.
        if (!TerminalRunning) await StartWorkspaceTerminalAsync();
        // Each line is sent with a CRLF terminator.
        try { await Daemon.WriteTerminalAsync(TerminalHandle, command + "\r\n"); }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            TerminalOutput += $"\n[{ex.Message}]\n";
            Notify(ChangeArea.Inspector);
        }
    }

    public async Task StopWorkspaceTerminalAsync()
    {
        // Kill errors are ignored, and the terminal is flagged stopped either way.
        try { await Daemon.KillTerminalAsync(TerminalHandle); }
        catch (Exception ex) when (IsRecoverable(ex)) { }
        TerminalRunning = false;
        Notify(ChangeArea.Inspector);
    }

    public void OpenSettings(SettingsTab tab = SettingsTab.General)
    {
        SettingsTab = tab;
        SettingsOpen = true;
        DaemonLogs = Daemon.RecentStderr;
        // Billing and Account tabs refresh in the background; the Instructions tab rereads the
        // file.
        if (tab is SettingsTab.Billing or SettingsTab.Account) _ = RefreshBillingAsync();
        else if (tab == SettingsTab.Instructions) LoadInstructionsForActiveScope();
        Notify(ChangeArea.Settings);
    }

    public void CloseSettings()
    {
        SettingsOpen = false;
        Notify(ChangeArea.Settings);
    }

    public void SetDefaultPermissionMode(ComposerPermissionMode mode)
    {
        UpdateUiState(s => s.DefaultPermissionMode = ComposerPermissionModeExtensions.Raw(mode));
        // A new default changes the composer only when the active thread has no stored mode of its
        // own.
        if (ActiveThreadId is null || !_uiState.ThreadPermissionModes.ContainsKey(ActiveThreadId))
            PermissionMode = mode;
        Notify(ChangeArea.Composer | ChangeArea.Settings);
    }

    public void SetPermissionMode(ComposerPermissionMode mode)
    {
        PermissionMode = mode;
        // Without a thread, the change affects only the current draft. SendCurrentDraftAsync saves
        // it when the thread is created.
        if (ActiveThreadId is { } tid)
            UpdateUiState(s => s.ThreadPermissionModes[tid] = ComposerPermissionModeExtensions.Raw(mode));
        Notify(ChangeArea.Composer);
    }

    /// <summary>
    /// A stored per-thread value wins; otherwise the saved default applies.
    /// </summary>
    public ComposerPermissionMode ResolvedPermissionMode(string? threadId)
        => threadId is not null && _uiState.ThreadPermissionModes.TryGetValue(threadId, out var raw)
            ? ComposerPermissionModeExtensions.Parse(raw)
            : ComposerPermissionModeExtensions.Parse(_uiState.DefaultPermissionMode);

    public AccountProfileInfo? AccountProfile { get; private set; }
    public CaldanoAccountRecord? LocalAccount { get; private set; }
    public long ExpensesTotal { get; private set; }
    public long PurchasesTotal { get; private set; }
    public bool BillingLoading { get; private set; }
    public BillingClientException? BillingError { get; private set; }
    public bool BillingShowPurchases { get; set; }

    public string? BillingErrorMessage
    {
        get
        {
            // HttpStatus errors include the status code, formatted invariantly. Other errors use
            // their own localization key, and no error gives null.
            return BillingError switch
            {
                { Kind: BillingErrorKind.HttpStatus } ex => Localizer.T("error_billingGeneric", "status", ex.Status.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                { } ex => Localizer.T(ex.LocalizationKey),
                _ => null,
            };
        }
    }

    /// <summary>
    /// Fallback chain: server profile username, then the signed-in account name, then the local
    /// account record, then a fixed label.
    /// </summary>
    public string AccountDisplayName => AccountProfile?.Username is { Length: > 0 } u ? u
        : AuthState is AuthState.SignedIn s ? s.AccountName
        : LocalAccount?.DisplayAccountName ?? "Caldano AI";

    public Task RefreshBillingAsync() => RunBillingAsync(async source =>
    {
        // Three requests start concurrently at the current pages with size 20, so a refresh keeps
        // the user's position.
        var profileTask = Billing.FetchProfileAsync(source,ct:default);
        var expensesTask = Billing.FetchExpensesAsync(source, ExpensesPage, 20, default);
        var purchasesTask = Billing.FetchPurchasesAsync(source, PurchasesPage, 20, default);
        AccountProfile = await profileTask;
        ApplyExpenses(await expensesTask);
        ApplyPurchases(await purchasesTask);
    });

    public Task LoadExpensesAsync(int page) => RunBillingAsync(async source =>
    {
        // The page is clamped to at least 1. ApplyExpenses then stores the page the server
        // reports, not the one requested.
        var expenses = await Billing.FetchExpensesAsync(source, Math.Max(1, page), 20, default);
        ApplyExpenses(expenses);
    });

    public Task LoadPurchasesAsync(int page) => RunBillingAsync(async source =>
    {
        // Same clamping and server-reported page as expenses.
        var purchases = await Billing.FetchPurchasesAsync(source, Math.Max(1, page), 20, default);
        ApplyPurchases(purchases);
    });

    private void ApplyExpenses(PaginatedList<ExpenseRecordItem> r)
    {
        ExpenseItems = r.List;
        ExpensesPage = r.Page;
        ExpensesTotal = r.Total;
        ExpensesTotalPages = r.TotalPages;
    }

    private void ApplyPurchases(PaginatedList<PurchaseRecordItem> r)
    {
        PurchaseItems = r.List;
        PurchasesPage = r.Page;
        PurchasesTotal = r.Total;
        PurchasesTotalPages = r.TotalPages;
    }

    private async Task RunBillingAsync(Func<BillingEndpointSource, Task> work)
    {
        // Loading is raised and the old error cleared before any network work, so the settings
        // page shows a spinner instead of a stale error.
        BillingLoading = true;
        BillingError = null;
        // Reread each run; when the load yields null, the previous record is kept.
        LocalAccount = CaldanoAccountRecord.Load(Paths.CaldanoAccountFile) ?? LocalAccount;
        Notify(ChangeArea.Settings);
        // The source is resolved inside the try, so config or auth-file read failures count as
        // billing errors too.
        try { await work(await CurrentBillingSourceAsync()); }
        catch (BillingClientException ex)
        {
            BillingError = ex;
            // An Unauthorized answer from billing marks the session expired, which moves the shell
            // to its expired state.
            if (ex.Kind == BillingErrorKind.Unauthorized)
            {
                AuthState = new AuthState.Expired(Localizer.T("auth_expiredBanner"));
                Notify(ChangeArea.Auth);
            }
        }
        catch (Exception ex) when (IsRecoverable(ex) || ex is IOException) { BillingError = new BillingClientException(BillingErrorKind.Unreachable); }
        finally { BillingLoading = false; Notify(ChangeArea.Settings); }
    }

    private async Task<BillingEndpointSource> CurrentBillingSourceAsync()
    {
        // With the daemon down, a minimal config naming the caldano provider is used instead of
        // reading the daemon config.
        var cfg = IsDaemonRunning
            ? await Daemon.ReadConfigAsync()
            : new JsonObject { ["model_provider"] = "caldano" };
        // Raw auth file text, or null when the file is absent.
        var auth = File.Exists(Paths.AuthJsonFile)
            ? await File.ReadAllTextAsync(Paths.AuthJsonFile)
            : null;
        // Same environment layering as elsewhere: process environment, then overrides.
        var env = new Dictionary<string, string>(HomePaths.CurrentEnvironment(), StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in EnvironmentOverrides) env[key] = value;
        return BillingClient.ResolveSource(cfg, auth, env, LocalAccount);
    }

    public void OpenWebRecharge()
    {
        // The override wins, then the process environment; an empty or missing value falls back to
        // the built-in address.
        var web = EnvironmentOverrides.GetValueOrDefault("CALDANO_WEB_URL")
            ?? HomePaths.CurrentEnvironment().GetValueOrDefault("CALDANO_WEB_URL");
        if (string.IsNullOrEmpty(web))
            web = "https://portal.example";
        OpenUrl(web);
    }

    /// <summary>
    /// Project scope points at AGENTS.md in the active workspace; any other scope uses the global
    /// file.
    /// </summary>
    public string CurrentInstructionsFile => InstructionsScope == InstructionsScope.Project
        ? Path.Combine(ActiveWorkspace, "AGENTS.md")
        : Paths.GlobalAgentsMdFile;

    public void SetInstructionsScope(InstructionsScope scope)
    {
        InstructionsScope = scope;
        LoadInstructionsForActiveScope();
    }

    public void LoadInstructionsForActiveScope()
    {
        var path = CurrentInstructionsFile;
        try
        {
            InstructionsExists = File.Exists(path);
            InstructionsContent = InstructionsExists ? File.ReadAllText(path) : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            InstructionsExists = false;
            InstructionsContent = "";
        }
        Notify(ChangeArea.Settings);
    }

    public void CreateOrSaveInstructions()
    {
        // Creating a file from an empty buffer seeds a heading so the new file is not blank.
        if (!InstructionsExists && InstructionsContent.Length == 0)
            InstructionsContent = "# Project Instructions\n\n";
        // On a write failure, InstructionsExists keeps its previous value and a danger banner
        // appears.
        try { AtomicFile.WriteAllText(CurrentInstructionsFile, InstructionsContent); InstructionsExists = true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowBanner(ex.Message, BannerTone.Danger);
        }
        // Session is included because CurrentFolderHasAgentsMd may have changed.
        Notify(ChangeArea.Session | ChangeArea.Settings);
    }

    /// <summary>
    /// A blank value clears the custom path so default resolution applies again.
    /// </summary>
    public void SetCustomJzBinaryPath(string? path)
        => UpdateUiState(s => s.CustomJzBinaryPath = string.IsNullOrWhiteSpace(path) ? null : path.Trim());

    public void ShowBanner(string message, BannerTone tone)
    {
        BannerMessage = message;
        BannerTone = tone;
        Notify(ChangeArea.Banner);
    }

    public void DismissBanner()
    {
        BannerMessage = null;
        Notify(ChangeArea.Banner);
    }

    /// <summary>
    /// Resolved with the custom path and the child environment, so overrides affect the lookup.
    /// </summary>
    public string ResolveJzBinary()
        => AgentDaemon.ResolveJzBinary(_uiState.CustomJzBinaryPath, ChildEnvironment());

    /// <summary>
    /// Listeners run synchronously on the calling thread.
    /// </summary>
    public void Notify(ChangeArea area)
    {
        if (area != ChangeArea.None) Changed?.Invoke(area);
    }

    private void Post(Action action)
    {
        // With no UI context, actions run synchronously under the lock, so Post completes before
        // it returns.
        if (_ui is not null) _ui.Post(_ => action(), null);
        else lock (_gate) action();
    }

    private void HandleDaemonEvent(AgentDaemonEvent ev)
    {
        switch (ev)
        {
            case AgentDaemonEvent.Started:
                // Reported by the daemon itself, so IsDaemonRunning also follows starts not made
                // through this class.
                IsDaemonRunning = true;
                Notify(ChangeArea.Daemon);
                break;
            case AgentDaemonEvent.Stopped:
                IsDaemonRunning = false;
                // The terminal lives in the daemon, so a stop also marks it not running.
                TerminalRunning = false;
                Notify(ChangeArea.Session | ChangeArea.Inspector | ChangeArea.Daemon);
                break;
            case AgentDaemonEvent.Notification n:
                HandleNotification(n.Method, n.Params);
                break;
            case AgentDaemonEvent.Interactive i:
                // Interactive requests go to their thread's session, or the active session. With
                // neither, the request is dropped, but listeners are still notified.
                var target = i.Request.ThreadId is { } tid && Sessions.TryGetValue(tid, out var t) ? t : ActiveSession;
                target?.EnqueueInteractive(i.Request);
                if (target is not null) PostInteractiveNotification(i.Request, target);
                Notify(ChangeArea.Threads | ChangeArea.Session);
                break;
        }
    }

    private void HandleNotification(string method, JsonNode? p)
    {
        // Terminal output arrives base64-encoded; it is decoded as UTF-8, stripped of ANSI codes
        // and appended. Invalid base64 is dropped silently.
        if (method == "process/outputDelta" && Json.Str(p, "processHandle") == TerminalHandle)
        {
            if (Json.Str(p, "deltaBase64") is { } b64)
            {
                try { TerminalOutput += AgentDaemon.StripAnsi(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64))); }
                catch (FormatException) { }
                // Past 200,000 characters only the last 150,000 are kept, leaving headroom so
                // trimming does not run on every chunk. For example, 200,010 characters shrink to
                // the final 150,000.
                if (TerminalOutput.Length > 200_000) TerminalOutput = TerminalOutput[^150_000..];
                Notify(ChangeArea.Inspector);
            }
            // Terminal notifications never reach the thread routing below.
            return;
        }
        if (method == "process/exited" && Json.Str(p, "processHandle") == TerminalHandle)
        {
            TerminalRunning = false;
            Notify(ChangeArea.Inspector);
            return;
        }

        // The thread id is read from a top-level threadId or a nested thread.id.
        var tid = Json.Str(p, "threadId") ?? Json.Str(p, "thread", "id");
        // Name updates patch the listing even without a session. threadName is preferred over
        // name, and an empty name is ignored.
        if (method == "thread/name/updated" && tid is not null
            && (Json.Str(p, "threadName") ?? Json.Str(p, "name")) is { Length: > 0 } nm)
        {
            var index = Threads.FindIndex(t => t.Id == tid);
            if (index >= 0) Threads[index] = Threads[index] with { Name = nm };
            // When a session exists, the session branch below raises Threads instead.
            if (!Sessions.ContainsKey(tid)) Notify(ChangeArea.Threads);
        }
        if (tid is not null && Sessions.TryGetValue(tid, out var session))
        {
            // The run state is captured before the update, so the sidebar redraws only when the
            // status actually changes.
            var before = session.RunState;
            session.ApplyNotification(method, p);
            // Completion side effects run after the session applied the completion, so
            // notifications and auto-titles see the final assistant text.
            if (method == "turn/completed") HandleTurnCompletedSideEffects(session, p);
            var area = ChangeArea.Session;
            if (before != session.RunState || method == "thread/name/updated") area |= ChangeArea.Threads;
            // Diff updates also refresh the inspector.
            if (method == "turn/diff/updated") area |= ChangeArea.Inspector;
            Notify(area);
        }
    }

    private static void AddMedia(ConversationTurnModel model, string text, string? cwd)
    {
        // Media paths are added once each, compared case-insensitively.
        foreach (var path in ThreadSession.ExtractMediaPaths(text, cwd))
            if (!model.GeneratedMediaPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                model.GeneratedMediaPaths.Add(path);
    }

    /// <summary>
    /// Rebuilds a read-only turn view from the daemon's `thread/read` result, including turn
    /// failure messages and image attachment paths.
    /// </summary>
    public static void HydrateTurns(ThreadSession session, JsonNode? raw)
    {
        // Hydration runs only into an empty session, so live or optimistic turns are never
        // replaced.
        if (session.Turns.Count > 0) return;
        var models = new List<ConversationTurnModel>();
        var ids = new List<string>();
        var turns = Json.Arr(raw, "thread", "turns") ?? [];
        foreach (var turn in turns)
        {
            // A turn without an id gets a random GUID, keeping the model list and the id list
            // aligned one-to-one.
            var id = Json.Str(turn, "id") ?? Guid.NewGuid().ToString("N");
            ids.Add(id);
            var model = new ConversationTurnModel(id, "") { IsStreaming = false };
            foreach (var item in Json.Arr(turn, "items") ?? [])
            {
                switch (Json.Str(item, "type"))
                {
                    case "userMessage":
                        var content = Json.Arr(item, "content") ?? [];
                        // The text parts are joined with newlines, and parts without text are
                        // skipped.
                        model.UserText = string.Join("\n", content.Select(c => Json.Str(c, "text")).OfType<string>());
                        foreach (var c in content)
                            if (Json.Str(c, "type") is "localImage" or "image")
                                if (Json.Str(c, "path") is { } path)
                                {
                                    var full = NormalizePath(path);
                                    if (!model.Attachments.Contains(full, StringComparer.OrdinalIgnoreCase))
                                        model.Attachments.Add(full);
                                }
                        break;
                    case "agentMessage":
                        var chunk = Json.Str(item, "text") ?? "";
                        // Several agent message items in one turn are concatenated without a
                        // separator. Media paths in them are resolved against the session cwd.
                        model.AssistantText += chunk;
                        AddMedia(model, chunk, session.Cwd);
                        break;
                    case "commandExecution":
                        var output = Json.Str(item, "aggregatedOutput") ?? "";
                        model.Tools.Add(new ToolActivityItem(Json.Str(item, "id") ?? Guid.NewGuid().ToString("N"),
                            "command", ThreadSession.CommandText(item), ThreadSession.TruncateToolOutput(output),
                            null, isCompleted: true, isFailed: Json.Num(item, "exitCode") is not (0 or null)));
                        AddMedia(model, output, session.Cwd);
                        break;
                    case "fileChange":
                        var changes = Json.Arr(item, "changes") ?? [];
                        // Change entries that cannot be parsed are dropped.
                        var parsed = changes.Select(CodexFileChange.FromNode).OfType<CodexFileChange>().ToList();
                        model.Tools.Add(new ToolActivityItem(Json.Str(item, "id") ?? Guid.NewGuid().ToString("N"),
                            "fileChange", "", "", parsed, isCompleted: true, isFailed: false));
                        break;
                }
            }
            // Failed turns keep the daemon's message, or a generic one.
            if (Json.Str(turn, "status") == "failed")
                model.ErrorMessage = Json.Str(turn, "error", "message") ?? "Turn failed";
            models.Add(model);
        }
        // The session receives models and ids in matching order.
        session.ReplaceHydratedTurns(models, ids);
    }

    private static async Task<T> SafeAsync<T>(Func<Task<T>> f, T fallback)
    {
        // Recoverable errors return the fallback; anything else propagates.
        try { return await f(); }
        catch (Exception ex) when (IsRecoverable(ex)) { return fallback; }
    }

    public static string NormalizePath(string p)
    {
        // Example: "C:\work\proj\" becomes "C:\work\proj", and relative paths resolve against the
        // current directory. Strings that GetFullPath rejects with ArgumentException are returned
        // unchanged.
        try { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch (ArgumentException) { return p; }
    }

    public static bool SamePath(string a, string b)
        => string.Equals(NormalizePath(a), NormalizePath(b), StringComparison.OrdinalIgnoreCase);

    private static void TryCreateDirectory(string dir)
    {
        // Creation failures are ignored; later reads handle a missing folder.
        try { Directory.CreateDirectory(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public string GeneralProjectPath => NormalizePath(Paths.GeneralWorkspaceDir);
    public bool IsBuiltInNoProject(string folder) => SamePath(folder, Paths.GeneralWorkspaceDir);
    public IReadOnlyList<string> AllSidebarProjectFolders
    {
        get
        {
            // The general workspace goes at the end of the pinned-to-top group when favorited, or
            // last otherwise. Example: favorites [A], others [B] gives [A, general, B] or [A, B,
            // general].
            var sorted = SortedProjectFolders.ToList();
            var general = GeneralProjectPath;
            if (IsProjectPinnedToTop(general))
                sorted.Insert(sorted.Count(IsProjectPinnedToTop), general);
            else
                sorted.Add(general);
            return sorted;
        }
    }

    // MARK: - Notifications

    /// <summary>Opt-in global reminders for background approvals, completions and failures.</summary>
    public IDesktopNotifier Notifier { get; set; } = NullDesktopNotifier.Instance;

    /// <summary>
    /// Whether the app currently has focus: the only time notifications are suppressed. A function
    /// rather than a value so the shell can supply a live window probe; tests control it directly.
    /// </summary>
    public Func<bool> IsAppActive { get; set; } = () => true;

    /// <summary>
    /// The toggle is saved but raises no change notification.
    /// </summary>
    public void SetNotificationsEnabled(bool enabled) => UpdateUiState(s => s.NotificationsEnabled = enabled);

    /// <summary>
    /// Notifications go out only when enabled and the app is not in the foreground.
    /// </summary>
    private bool ShouldNotify => _uiState.NotificationsEnabled && !IsAppActive();

    private string NotificationTitle(ThreadSession session)
    {
        // Title chain: session title, then the listed display title, then the app name.
        var stored = session.Title.Trim();
        if (stored.Length > 0) return stored;
        var fromList = Threads.FirstOrDefault(t => t.Id == session.ThreadId)?.DisplayTitle ?? "";
        if (fromList.Length > 0) return Threads.First(t => t.Id == session.ThreadId).DisplayTitle;
        return Localizer.T("app_name");
    }

    private void PostInteractiveNotification(PendingInteractiveRequest req, ThreadSession session)
    {
        if (!ShouldNotify) return;
        // Question requests and approvals use different categories and message keys.
        var isQuestion = req.Kind == InteractiveRequestKind.UserInputQuestions;
        PostNotification(new DesktopNotificationPayload(session.ThreadId,
            isQuestion ? DesktopNotificationCategory.InputNeeded : DesktopNotificationCategory.ApprovalNeeded,
            NotificationTitle(session),
            Localizer.T(isQuestion ? "notif_inputNeeded" : "notif_approvalNeeded")));
    }

    private void HandleTurnCompletedSideEffects(ThreadSession session, JsonNode? p)
    {
        // A turn without a status is treated as completed.
        var status = Json.Str(p, "turn", "status") ?? "completed";

        if (status == "failed")
        {
            // Failed turns may notify but never schedule an auto-title.
            if (!ShouldNotify) return;
            var error = session.LastErrorMessage ?? "";
            // The error is made readable and cut to a 90-character preview; an empty result falls
            // back to a generic message.
            var readable = error.Length == 0 ? ""
                : DesktopNotificationFormatter.CompactPreview(ThreadSession.ReadableErrorMessage(error, k => Localizer.T(k)), 90);
            PostNotification(new DesktopNotificationPayload(session.ThreadId, DesktopNotificationCategory.TurnFailed,
                NotificationTitle(session),
                readable.Length > 0 ? readable : Localizer.T("notif_turnFailed")));
            return;
        }

        if (status != "completed") return; // interrupted: the user initiated it, no reminder needed

        if (ShouldNotify)
        {
            // The preview comes from the last turn's assistant text, cut to 90 characters.
            var preview = DesktopNotificationFormatter.CompactPreview(session.Turns.LastOrDefault()?.AssistantText ?? "", 90);
            PostNotification(new DesktopNotificationPayload(session.ThreadId, DesktopNotificationCategory.TurnCompleted,
                NotificationTitle(session),
                preview.Length > 0 ? preview : Localizer.T("notif_turnCompleted")));
        }

        // Auto-titling is considered on every completed turn, even when notifications are
        // suppressed.
        MaybeScheduleAutoTitle(session);
    }

    private void PostNotification(DesktopNotificationPayload payload)
    {
        // Notifier failures are logged and swallowed, so they never break event handling.
        try { Notifier.Post(payload); }
        catch (Exception e) { JzTrace.Log("notification failed: " + e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>Used when a desktop notification is tapped.</summary>
    public async Task SelectThreadByIdAsync(string threadId)
    {
        // A known thread is selected directly. Otherwise the list is refreshed once, and the
        // thread is selected if it now appears.
        if (Threads.FirstOrDefault(t => t.Id == threadId) is { } existing) { await SelectThreadAsync(existing); return; }
        if (!IsDaemonRunning) return;
        try { ApplyThreadListing(await Daemon.ListThreadsAsync(100)); }
        catch (Exception ex) when (IsRecoverable(ex)) { ShowBanner(ex.Message, BannerTone.Warning); return; }
        Notify(ChangeArea.Threads);
        if (Threads.FirstOrDefault(t => t.Id == threadId) is { } found) await SelectThreadAsync(found);
    }

    /// <summary>Test harness entry point only; production code never calls this directly.</summary>
    internal void ProcessDaemonEvent(AgentDaemonEvent ev) => HandleDaemonEvent(ev);

    // MARK: - Automatic thread titles

    internal Task AutoTitleTask { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Per thread, the highest completed-turn count for which a title was applied; passed to the
    /// title policy.
    /// </summary>
    private readonly Dictionary<string, int> _autoTitlePasses = [];
    /// <summary>
    /// Newest title run per thread. RunAutoTitleAsync compares this token by identity to tell a
    /// current run from a stale one.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _autoTitleRuns = [];

    public bool IsManuallyRenamed(string threadId) => _uiState.ManualRenamedThreadIds.Contains(threadId);

    private void MarkManuallyRenamed(string threadId)
    {
        // The mark is saved once, and any in-flight title run is cancelled so it cannot overwrite
        // the manual name.
        if (!IsManuallyRenamed(threadId)) UpdateUiState(s => s.ManualRenamedThreadIds.Add(threadId));
        CancelAutoTitle(threadId);
    }

    private void ForgetAutoTitle(string threadId)
    {
        // Deleting a thread clears all of its auto-title bookkeeping, including the saved
        // manual-rename mark.
        CancelAutoTitle(threadId);
        _autoTitlePasses.Remove(threadId);
        if (IsManuallyRenamed(threadId)) UpdateUiState(s => s.ManualRenamedThreadIds.Remove(threadId));
    }

    private void CancelAutoTitle(string threadId)
    {
        // Cancel only sets the flag; the run checks it when deciding whether to apply its result.
        if (_autoTitleRuns.Remove(threadId, out var existing)) existing.Cancel();
    }

    private void MaybeScheduleAutoTitle(ThreadSession session)
    {
        var threadId = session.ThreadId;
        // The turn count at scheduling time is recorded with the run and later stored as its pass
        // count.
        var completed = session.Turns.Count;
        var shouldGenerate = AutoTitlePolicy.ShouldGenerateTitle(completed,
            session.Turns.FirstOrDefault()?.UserText ?? "",
            session.Title,
            IsManuallyRenamed(threadId),
            _autoTitlePasses.GetValueOrDefault(threadId));
        if (!shouldGenerate) return;
        // One run per thread: any previous run is cancelled and replaced.
        CancelAutoTitle(threadId);
        var cts = new CancellationTokenSource();
        _autoTitleRuns[threadId] = cts;
        // The latest run is kept in AutoTitleTask so callers can await its completion.
        AutoTitleTask = RunAutoTitleAsync(threadId, AutoTitlePolicy.BuildPrompt(session.Turns),
            session.Cwd, SelectedModel, completed, cts);
    }

    private async Task RunAutoTitleAsync(string tid, string prompt, string cwd, string? model, int completed, CancellationTokenSource cts)
    {
        string? title;
        try
        {
            // Uses a 15-second timeout. InvalidOperationException is treated as a failure
            // alongside the recoverable types.
            var raw = await Daemon.GenerateConversationTitleAsync(prompt, cwd, model, timeoutSeconds: 15);
            title = AutoTitlePolicy.SanitizeTitle(raw);
        }
        catch (Exception ex) when (IsRecoverable(ex) || ex is InvalidOperationException)
        {
            JzTrace.Log($"auto title failed for {tid}: {ex.GetType().Name}: {ex.Message}");
            title = null;
        }

        // The decision is made on the UI context. RunContinuationsAsynchronously keeps the rest of
        // this method from running inline inside the posted callback.
        var apply = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            // The entry is removed only if it still belongs to this run; a newer run's entry is
            // left alone.
            if (_autoTitleRuns.TryGetValue(tid, out var current) && current == cts) _autoTitleRuns.Remove(tid);
            // A title is applied only if this run was not cancelled, produced a title, and the
            // user has not renamed the thread since.
            var ok = !cts.IsCancellationRequested && title is not null && !IsManuallyRenamed(tid);
            if (ok)
            {
                // Max keeps the pass count from going down if an older run finishes last.
                _autoTitlePasses[tid] = Math.Max(_autoTitlePasses.GetValueOrDefault(tid), completed);
                ApplyThreadTitleLocally(tid, title!);
            }
            // The daemon rename happens only when the title was applied and the daemon runs. The
            // local title stays even if that rename fails.
            apply.TrySetResult(ok && IsDaemonRunning);
        });

        if (!await apply.Task) return;
        try { await Daemon.RenameThreadAsync(tid, title!); }
        catch (Exception ex) when (IsRecoverable(ex)) { JzTrace.Log($"auto title rename failed for {tid}: {ex.Message}"); }
    }

    private void ApplyThreadTitleLocally(string id, string title)
    {
        if (Sessions.TryGetValue(id, out var session)) session.Title = title;
        var index = Threads.FindIndex(t => t.Id == id);
        if (index >= 0) Threads[index] = Threads[index] with { Name = title };
        Notify(ChangeArea.Threads | ChangeArea.Session);
    }

    // MARK: - Auth bootstrap

    /// <summary>
    /// True while bootstrap's cached-session check is still in flight; the shell presents a
    /// neutral loading view while it is set.
    /// </summary>
    public bool IsBootstrappingAuth { get; set; }

    // MARK: - Model selection

    public AppModelInfo? SelectedModelInfo => Models.FirstOrDefault(m => m.Model == SelectedModel);

    public IReadOnlyList<string> EffortsFor(string model)
        => Models.FirstOrDefault(m => m.Model == model)?.SupportedReasoningEfforts?.Select(e => e.ReasoningEffort).Where(e => e.Length > 0).ToList() ?? [];

    public void SelectModel(string model, string? effort = null)
    {
        SelectedModel = model;
        // The stored effort is always one the model supports, whenever the model lists any.
        SelectedEffort = ResolveReasoningEffort(model, effort);
        var resolved = SelectedEffort;
        UpdateUiState(s =>
        {
            s.SelectedModel = model;
            // A null effort leaves the model's saved effort untouched.
            if (resolved is not null) s.ModelReasoningEfforts[model] = resolved;
        }, ChangeArea.Composer);
    }

    public void SelectReasoningEffort(string effort)
    {
        // With no selected model and no models at all, the effort is kept in memory only and not
        // saved.
        if ((SelectedModel ?? DefaultModel(Models, null)) is not { } model)
        {
            SelectedEffort = effort;
            Notify(ChangeArea.Composer);
            return;
        }
        SelectModel(model, effort);
    }

    public string? ResolveReasoningEffort(string model, string? preferred)
    {
        var info = Models.FirstOrDefault(m => m.Model == model);
        var efforts = EffortsFor(model);
        // Candidates in order: requested, saved for this model, model default, first supported.
        // The first non-empty supported one wins, and any non-empty one is accepted when the model
        // lists none. Example: efforts [low, high], requested "medium", saved "high" gives "high".
        foreach (var candidate in new[] { preferred, _uiState.ModelReasoningEfforts.GetValueOrDefault(model), info?.DefaultReasoningEffort, efforts.FirstOrDefault() })
        {
            if (string.IsNullOrEmpty(candidate)) continue;
            if (efforts.Count == 0 || efforts.Contains(candidate)) return candidate;
        }
        // Reached when every candidate is empty or unsupported: returns the model default or the
        // first supported effort, possibly null.
        return info?.DefaultReasoningEffort ?? efforts.FirstOrDefault();
    }

    // MARK: - Inspector wiring

    public async Task ToggleInspectorAsync()
    {
        // Closes when open. Reopening on the Changes tab also refreshes the diff.
        if (InspectorOpen) { SetInspector(false); return; }
        if (InspectorTab == InspectorTab.Changes) await OpenTurnChangesInspectorAsync();
        else SetInspector(true);
    }

    // MARK: - Software updates

    public bool ConfirmUpdateWhileRunning { get; set; }
    /// <summary>
    /// Running or Waiting sessions count; these trigger a confirmation before an update restart.
    /// </summary>
    public bool HasRunningConversation => Sessions.Values.Any(s => s.RunState is SessionRunState.Running or SessionRunState.Waiting);
    public event Action? ExitRequested;

    public string CurrentAppVersion
    {
        get
        {
            var v = typeof(AppCoordinator).Assembly.GetName().Version;
            // A missing assembly version, or 1.0 with build at most 0, counts as unversioned and
            // falls back to AgentVersion. Otherwise it gives Major.Minor.Build, with a negative
            // build clamped to 0.
            return v is null || (v.Major == 1 && v.Minor == 0 && v.Build <= 0) ? AgentVersion : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }
    }

    public async Task CheckForUpdatesAsync(bool manual = true)
    {
        var env = new Dictionary<string, string>(HomePaths.CurrentEnvironment(), StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in EnvironmentOverrides) env[key] = value;
        // Progress states are posted to the UI context before being stored.
        await Updates.CheckAndStageAsync(CurrentAppVersion, Paths.GuiHome, manual, env, state => Post(() =>
        {
            UpdateState = state;
            Notify(ChangeArea.Session | ChangeArea.Settings);
        }));
    }

    private void StartBackgroundUpdateLoopIfNeeded()
    {
        // Started at most once per coordinator.
        if (_updateLoop is not null) return;
        var env = new Dictionary<string, string>(HomePaths.CurrentEnvironment(), StringComparer.OrdinalIgnoreCase);
        foreach (var (k,v) in EnvironmentOverrides) env[k] = v;
        // When automatic checks are disabled, no loop is started.
        if (!AppUpdater.ShouldRunAutomaticChecks(AppContext.BaseDirectory, env)) return;
        _updateLoop = new CancellationTokenSource();
        var token = _updateLoop.Token; 
        _ = Task.Run(async () =>
        {
            try
            {
                // First check after 5 seconds, then every 4 hours. Cancellation ends the loop
                // quietly.
                await Task.Delay(TimeSpan.FromSeconds(5), token);
                while (!token.IsCancellationRequested) { await CheckForUpdatesAsync(false); await Task.Delay(TimeSpan.FromHours(4), token); }
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    public void RequestRestartToUpdate()
    {
        // Acts only when an installer is staged. With conversations still running it raises a
        // confirmation flag instead of restarting.
        if (UpdateState is not UpdateState.ReadyToRestart) return;
        if (HasRunningConversation) { ConfirmUpdateWhileRunning = true; Notify(ChangeArea.Session); return; }
        _ = ExecuteRestartToUpdateAsync();
    }

    public async Task ExecuteRestartToUpdateAsync()
    {
        // Rechecks the staged state, since this is also the path taken after the user confirms.
        if (UpdateState is not UpdateState.ReadyToRestart ready) return;
        ConfirmUpdateWhileRunning = false;
        await Daemon.StopAsync();
        IsDaemonRunning = false;
        // Exit is requested only after the installer launches. A launch failure shows a danger
        // banner, and the app keeps running with the daemon stopped.
        try { AppUpdater.LaunchSilentInstallAndRelaunch(ready.InstallerPath, AppExePath); ExitRequested?.Invoke(); }
        catch (System.ComponentModel.Win32Exception ex) { ShowBanner(ex.Message, BannerTone.Danger); }
    }

    /// <summary>
    /// Open exactly when the index is in range; CloseMediaViewer sets it to -1.
    /// </summary>
    public bool MediaViewerOpen => MediaViewerIndex >= 0 && MediaViewerIndex < MediaViewerItems.Count;
    public IReadOnlyList<string> MediaViewerItems { get; private set; } = [];
    public int MediaViewerIndex { get; private set; } = -1;

    public void OpenMediaViewer(string path)
    {
        // The gallery is the session's media paths. A path not among them is appended so the
        // viewer can still show it.
        var items = ActiveSession?.ConversationMediaPaths.ToList() ?? [];
        var full = NormalizePath(path);
        var i = items.FindIndex(p => SamePath(p, full));
        if (i < 0) { items.Add(full); i = items.Count - 1; }
        MediaViewerItems = items;
        MediaViewerIndex = i;
        Notify(ChangeArea.MediaViewer);
    }

    public void CloseMediaViewer()
    {
        MediaViewerIndex = -1;
        Notify(ChangeArea.MediaViewer);
    }

    public void StepMediaViewer(int delta)
    {
        if (!MediaViewerOpen) return;
        // Clamped at both ends, with no wrap-around and no notification at a boundary. Example: 3
        // items at index 2 with delta +1 stays at 2.
        var next = Math.Clamp(MediaViewerIndex + delta, 0, MediaViewerItems.Count - 1);
        if (next == MediaViewerIndex) return;
        MediaViewerIndex = next;
        Notify(ChangeArea.MediaViewer);
    }

    public void ShowMediaViewerItem(int index)
    {
        // An out-of-range index is ignored.
        if (index < 0 || index >= MediaViewerItems.Count) return;
        MediaViewerIndex = index;
        Notify(ChangeArea.MediaViewer);
    }

    public void SeedBilling(AccountProfileInfo? profile, PaginatedList<ExpenseRecordItem>? expenses,
        PaginatedList<PurchaseRecordItem>? purchases, CaldanoAccountRecord? local = null)
    {
        // Sets billing state directly with no network call. Null lists leave the current pages
        // alone, and any error is cleared.
        AccountProfile = profile;
        LocalAccount = local ?? LocalAccount;
        if (expenses is not null) ApplyExpenses(expenses);
        if (purchases is not null) ApplyPurchases(purchases);
        BillingError = null;
        Notify(ChangeArea.Settings);
    }

    public void SeedUpdateState(UpdateState state)
    {
        // Sets update state directly and refreshes the same areas the update callback does.
        UpdateState = state;
        Notify(ChangeArea.Session | ChangeArea.Settings);
    }
}
