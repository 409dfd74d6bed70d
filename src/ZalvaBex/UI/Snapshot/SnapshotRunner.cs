/*
 * Parses command-line snapshot options and renders the app's main window into a PNG file, then
 * ends the process. Run hands the "perf" scenario to PerfRunner; otherwise it builds a throwaway
 * home under the temp directory and seeds its UI state with the requested theme and locale. It
 * then lets DemoScenarios populate the coordinator, sizes and activates the window, and starts
 * CaptureAsync without awaiting it. CaptureAsync waits for rendering to settle, saves the image
 * through SavePngAsync or writes an error file, deletes the temp tree, and exits with
 * App.ExitCode.
 */
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using ZalvaBex.Agent;
using ZalvaBex.Theme;
using ZalvaBex.UI.Components;
using ZalvaBex.UI.Shell;
using ZalvaBex.Workspace;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ZalvaBex.UI.Snapshot;

public sealed record SnapshotOptions(string Scenario, bool Dark, SupportedLocale Locale, int Width,
    int Height, string Out)
{
    public static SnapshotOptions? TryParse(string[] args)
    {
        string Arg(string name, string fallback)
        {
            var i = Array.IndexOf(args, name);
            // Returns the token after the flag; an absent flag, or one that is the last argument,
            // yields the fallback.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }

        var snapshotIndex = Array.IndexOf(args, "--snapshot");
        // Without a scenario name following --snapshot, the caller gets null.
        if (snapshotIndex < 0 || snapshotIndex + 1 >= args.Length) return null;
        // For example "1920x1080" splits into "1920" and "1080", which become Width and Height.
        var size = Arg("--size", "1280x800").Split('x');
        // Any theme value other than "dark" means light, and any locale other than "en" means
        // zh-CN.
        return new SnapshotOptions(args[snapshotIndex + 1], Arg("--theme", "light") ==
            "dark", Arg("--locale", "zh-CN") == "en" ? SupportedLocale.En : SupportedLocale.ZhCN,
            int.Parse(size[0], CultureInfo.InvariantCulture), int.Parse(size[1],
                CultureInfo.InvariantCulture), Path.GetFullPath(Arg("--out", "snapshot.png")));
    }
}

public static class SnapshotRunner
{
    public static void Run(SnapshotOptions o)
    {
        if (o.Scenario == "perf")
        {
            PerfRunner.Run(o);
            return;
        }

        // A fresh GUID-named folder per run keeps separate runs from sharing state.
        var tmp = Path.Combine(Path.GetTempPath(), "zalvabex-snapshot", Guid.NewGuid().ToString("N"));
        var home = new HomePaths(Path.Combine(tmp, "agent-home"), Path.Combine(tmp, "gui-home"));
        Directory.CreateDirectory(home.AgentHome); Directory.CreateDirectory(home.GuiHome);
        // The requested appearance and locale are written into the throwaway home's UI state file
        // before the coordinator is built over that home.
        new UIStateRecord { Appearance = o.Dark ? AppearancePreference.Dark :
            AppearancePreference.Light, Locale = o.Locale }.Save(home.UiStateFile);
        // OpenUrl reports success without opening anything.
        var coordinator = new AppCoordinator(home, null!, null!, null!)
        {
            OnExternalPathDisposition = _ => { },
            OpenUrl = _ => true,
        };
        DemoScenarios.Apply(o.Scenario, coordinator, tmp);
        var window = new MainWindow(coordinator, snapshotMode: true);
        // The showcase scenario replaces the window content with the component gallery, built from
        // its own theme environment.
        if (o.Scenario == "showcase")
        {
            var showcaseEnv = new JzEnv(JzTheme.For(o.Dark), coordinator.Localizer);
            var showcase = JzComponentShowcaseView.Build(showcaseEnv,
                showcaseEnv.Theme.Layout.WindowsCaptionTrailingClearance);
            showcase.RequestedTheme = showcaseEnv.Theme.ElementTheme;
            window.Content = showcase;
            window.ApplyChrome(showcaseEnv.Theme);
        }

        window.ResizeClient(o.Width, o.Height);
        window.Activate();
        // The task is discarded because CaptureAsync ends the process itself.
        _ = CaptureAsync(window, o, window.DispatcherQueue, tmp);
    }

    private static async Task CaptureAsync(MainWindow window, SnapshotOptions o,
        DispatcherQueue dq, string tempRoot)
    {
        try
        {
            // Fixed delays give layout and rendering time to finish, with Shell.Flush in between.
            await Task.Delay(1800);
            window.Shell.Flush();
            await Task.Delay(700);
            if (window.Content is not FrameworkElement content) throw new InvalidOperationException(
                "no content");
            content.UpdateLayout();
            await SavePngAsync(content, o.Out);
            App.ExitCode = 0;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Set before the error file is written, so a failed write still exits with 1.
            App.ExitCode = 1;
            await File.WriteAllTextAsync(o.Out + ".error.txt", ex.ToString());
        }
        finally
        {
            try
            {
                // The temp tree is removed whether the capture succeeded or failed.
                Directory.Delete(tempRoot, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Shutdown must proceed regardless of temp-directory state.
            }

            // Exiting from finally ends the process on both success and failure.
            Environment.Exit(App.ExitCode);
        }
    }

    internal static async Task SavePngAsync(FrameworkElement content, string path)
    {
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(content);
        var pixels = await bitmap.GetPixelsAsync();
        // The output path is already absolute from TryParse, so its parent directory can be
        // created here.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        var scale = content.XamlRoot.RasterizationScale;
        // DPI is 96 times the rasterization scale, e.g. 144 at scale 1.5, matching the bitmap's
        // physical pixel size.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96 * scale, 96 * scale, pixels.ToArray());
        await encoder.FlushAsync();
        // The stream is rewound after encoding so the PNG bytes can be read from the start.
        stream.Seek(0);
        var buffer = new byte[stream.Size];
        await stream.ReadAsync(buffer.AsBuffer(), (uint)stream.Size, InputStreamOptions.None);
        await File.WriteAllBytesAsync(path, buffer);
    }
}
