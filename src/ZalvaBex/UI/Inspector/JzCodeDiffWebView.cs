using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using ZalvaBex.Workspace;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;

namespace ZalvaBex.UI.Inspector;

/// <summary>
/// Read-only diff/file viewer (inspector.html) hosted in a WebView2.
///
/// The page and its scripts come from the shared resources folder, mapped to
/// a virtual host; every request outside that host is blocked, and
/// navigations or new windows that leave it are handed to the link callback.
/// </summary>
public sealed class JzCodeDiffWebView
{
    public const string VirtualHost = "jz-asset.local";
    private static readonly string HostUrl = $"https://{VirtualHost}/inspector.html";

    private readonly WebView2 _web = new WebView2();
    private readonly Action<string> _onLink;
    private bool _ready;

    // Latest requested {dark, payload}, and the one last given to the page.
    // On a slow first navigation several renders pile up; Flush sends only the
    // newest, and nothing at all if it matches what the page already has —
    // which is what stops a periodic refresh from re-rendering the page.
    private (bool dark, InspectorWebPayload payload)? _pending;
    private (bool dark, InspectorWebPayload payload)? _applied;

    public JzCodeDiffWebView(Action<string> onLink, Brush background)
    {
        _onLink = onLink;
        // The background brush must be a SolidColorBrush, or this cast throws; matching it avoids
        // a white flash before the page paints.
        _web.DefaultBackgroundColor = ((SolidColorBrush)background).Color;
        _web.Loaded += async (_, _) => await InitAsync();
    }

    /// <summary>Insert into a grid cell.</summary>
    public FrameworkElement Root => _web;

    /// <summary>Installed WebView2 runtime, if any (null = not installed).</summary>
    public static string? RuntimeVersion()
    {
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (Exception ex) when (ex is COMException or FileNotFoundException or InvalidOperationException)
        { return null; }
    }

    /// <summary>
    /// One-time setup: ensure the CoreWebView2, harden its settings,
    /// virtual-host-map the browser resources, load inspector.html, and
    /// remember the page once it's ready.
    /// </summary>
    private async Task InitAsync()
    {
        // Loaded can fire more than once, for example after re-parenting; setup runs only while no
        // CoreWebView2 exists yet.
        if (_web.CoreWebView2 is not null) return;

        await _web.EnsureCoreWebView2Async();
        var core = _web.CoreWebView2;

        var wwwRoot = Path.Combine(HomePaths.ResolveSharedResourcesDir(null), "webviews");
        core.SetVirtualHostNameToFolderMapping(
            VirtualHost, wwwRoot, CoreWebView2HostResourceAccessKind.Deny);

        var settings = core.Settings;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;

        core.NavigationStarting += (_, e) =>
        {
            // Only navigations under the virtual host stay in the view; anything else is cancelled
            // and passed to the link callback instead.
            if (!e.Uri.StartsWith($"https://{VirtualHost}/", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                _onLink(e.Uri);
            }
        };
        core.NewWindowRequested += (_, e) =>
        {
            // Marking the request handled stops WebView2 from opening its own window; the URI goes
            // to the app.
            e.Handled = true;
            _onLink(e.Uri);
        };

        // Watch every request; anything outside the virtual host is refused.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            // Requests outside the virtual host get an empty 403 in place of the real response, so
            // the page cannot load remote content.
            if (!e.Request.Uri.StartsWith($"https://{VirtualHost}/", StringComparison.OrdinalIgnoreCase))
                e.Response = core.Environment.CreateWebResourceResponse(
                    null, 403, "Blocked", "");
        };

        core.WebMessageReceived += (_, e) =>
        {
            string s = e.TryGetWebMessageAsString();
            if (!string.IsNullOrEmpty(s)) _onLink(s);
        };
        // Renders requested before the page loaded are held in _pending; this is the point they
        // first get sent.
        core.NavigationCompleted += (_, _) => { _ready = true; Flush(); };

        core.Navigate(HostUrl);
    }

    /// <summary>
    /// Show a diff or a file. Latest-wins: may be called before the page
    /// exists — the newest payload is kept and flushed the moment it's ready.
    /// </summary>
    public void Show(bool isDark, InspectorWebPayload payload)
    {
        _pending = (isDark, payload);
        Flush();
    }

    private void Flush()
    {
        // Before navigation completes there is no page to run script in, so the request stays
        // pending.
        if (!_ready || _pending is not { } p
            || _web.CoreWebView2 is null) return;

        // Nothing to do if the page already shows this theme and payload.
        if (_applied is { } done && done.dark == p.dark && done.payload == p.payload)
            return;
        // Marked as applied before the script runs, so a failed script is not retried for the same
        // theme and payload.
        _applied = p;

        // Every call is guarded on window.JzInspector so a page whose script has not defined it
        // yet drops the call instead of throwing.
        string js = $"window.JzInspector && window.JzInspector.setTheme({(p.dark ? "true" : "false")});";

        js += p.payload switch
        {
            InspectorWebPayload.Diff d =>
                $"window.JzInspector && window.JzInspector.renderDiff({Q(d.Title)}, {Q(d.DiffText)});",
            InspectorWebPayload.File f =>
                $"window.JzInspector && window.JzInspector.renderFile({Q(f.Path)}, {Q(f.Content)}, {(f.Line is { } l ? l.ToString(CultureInfo.InvariantCulture) : "null")});",
            _ => "",
        };

        _ = _web.CoreWebView2.ExecuteScriptAsync(js);
    }

    /// <summary>
    /// JSON string encoding yields a quoted, escaped JavaScript literal, so titles, paths and file
    /// text containing quotes, backslashes or newlines cannot break out of the script.
    /// </summary>
    private static string Q(string s) => JsonSerializer.Serialize(s);

}
