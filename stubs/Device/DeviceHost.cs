// Stand-in for the phone: starts the app as a platform would and runs text commands against it.
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;

namespace VelteTec.Stubs.Device;

public sealed partial class DeviceHost : IDisposable
{
    static readonly UiLoop loop = new(e => Current?.Print("[device] error: " + e.GetBaseException().Message));
    static DeviceHost? Current;
    public static TimeSpan Timeout = TimeSpan.FromSeconds(30);

    readonly StringBuilder log = new();
    readonly Phone phone;
    MauiApp mauiApp = null!;
    Window window = null!;
    Page? shown;

    public IServiceProvider Services => mauiApp.Services;
    public Page? CurrentPage => window.Page is Shell s ? s.CurrentPage : window.Page;

    DeviceHost(string dir) => phone = new Phone(dir, Print, () => { shown?.SendDisappearing(); shown?.SendAppearing(); });

    void Print(string line) { lock (log) log.AppendLine(line); }

    // Starts the app with its data in deviceDir, on the calling thread; a host still running is disposed first.
    public static DeviceHost Start(string deviceDir)
    {
        Current?.Dispose();
        var h = Current = new DeviceHost(deviceDir);
        h.OnUi(() =>
        {
            DispatcherProvider.SetCurrent(loop);
            h.phone.Install(loop, () => !loop.IsDispatchRequired);
            typeof(Routing).GetMethod("Clear", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null);
            h.mauiApp = VelteTec.Mobile.MauiProgram.CreateMauiApp();
            var app = h.Services.GetRequiredService<IApplication>();
            IPlatformApplication.Current = new PlatformApp(h.Services, app);
            var context = new MauiContext(h.Services);
            h.window = (Window)app.CreateWindow(new ActivationState(context));
            h.window.Handler = new WindowHandler(context);
            h.Settle([]);
            return "";
        });
        return h;
    }

    // Runs one command, waits until the work it started is done, returns what was printed and the screen.
    public string Run(string command) => OnUi(() =>
    {
        var vm = CurrentPage?.BindingContext;
        try { Do(command.Trim()); }
        catch (Exception e) { Print("[device] error: " + e.GetBaseException().Message); }
        Settle([vm]);
        string printed;
        lock (log) { printed = log.ToString(); log.Clear(); }
        return printed + Screen.Of(CurrentPage).Text;
    });

    // The calling thread acts as the phone's main thread for the call.
    T OnUi<T>(Func<T> work)
    {
        var previous = SynchronizationContext.Current;
        loop.Thread = Thread.CurrentThread;
        SynchronizationContext.SetSynchronizationContext(loop);
        try { return work(); }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    void Do(string command)
    {
        var m = Regex.Match(command, @"^(\S*)\s*(.*)$");
        string verb = m.Groups[1].Value, arg = m.Groups[2].Value;
        var (left, right) = arg.IndexOf('=') is var i and >= 0 ? (arg[..i].Trim(), arg[(i + 1)..].Trim()) : (arg, "");
        var screen = Screen.Of(CurrentPage);
        switch (verb)
        {
            case "tap":
                var t = Regex.Match(arg, @"^(.*?)(?:\s+#(\d+))?$");
                // "OS #1003" is a text of its own; "#N" picks the Nth match only when the whole text matches nothing.
                var (text, nth) = !t.Groups[2].Success || screen.Taps.Any(x => x.Keys.Contains(arg)) ? (arg, 1) : (t.Groups[1].Value.Trim(), int.Parse(t.Groups[2].Value));
                var hit = screen.Taps.Where(x => x.Keys.Contains(text)).Skip(nth - 1).FirstOrDefault();
                if (hit is null) Print("[device] nothing to tap: " + arg); else hit.Act();
                break;
            case "type":
                var field = screen.Fields.FirstOrDefault(f => f.Placeholder == left);
                if (field is null) Print("[device] no field: " + left); else field.Text = right;
                break;
            case "pick":
                var picker = screen.Pickers.FirstOrDefault(p => p.Title == left);
                var index = picker?.Items.IndexOf(right) ?? -1;
                if (picker is null) Print("[device] no picker: " + left);
                else if (index < 0) Print($"[device] no item '{right}' in {left}: {string.Join(" | ", picker.Items)}");
                else picker.SelectedIndex = index;
                break;
            case "file":
                if (File.Exists(arg)) phone.NextFile = Path.GetFullPath(arg); else Print("[device] no file: " + arg);
                break;
            case "offline" or "online": phone.SetOnline(verb == "online"); break;
            case "back":
                if (window.Page?.SendBackButtonPressed() != true) Print("[device] back: nothing to go back to");
                break;
            case "show" or "": break;
            default: Print("[device] unknown command: " + command); break;
        }
    }

    // Pumps the main thread until the work is done: nothing queued, no running command, no busy flag, a quiet moment.
    void Settle(object?[] vms)
    {
        var total = Stopwatch.StartNew();
        var quiet = Stopwatch.StartNew();
        while (true)
        {
            var ran = loop.RunOne(10) | Realize();
            if (ran || vms.Append(CurrentPage?.BindingContext).Any(Busy)) quiet.Restart();
            else if (quiet.ElapsedMilliseconds >= 150) return;
            if (total.Elapsed > Timeout) { Print("[device] still busy after " + Timeout.TotalSeconds + " s"); return; }
        }
    }

    static bool Busy(object? vm) => vm?.GetType().GetProperties().Any(p =>
        typeof(IAsyncRelayCommand).IsAssignableFrom(p.PropertyType) ? ((IAsyncRelayCommand?)p.GetValue(vm))?.IsRunning == true
        : p.PropertyType == typeof(bool) && BusyName().IsMatch(p.Name) && (bool)p.GetValue(vm)!) == true;

    [GeneratedRegex("^(Is)?(Busy|Loading\\w*|Syncing|Saving|Sending|Refreshing)$")]
    private static partial Regex BusyName();

    // Creates the current Shell page when needed and sends Appearing/Disappearing when it changes.
    bool Realize()
    {
        if (window.Page is Shell { CurrentItem.CurrentItem.CurrentItem: IShellContentController content })
            content.GetOrCreateContent();
        var page = CurrentPage;
        if (page == shown) return false;
        shown?.SendDisappearing();
        shown = page;
        page?.SendAppearing();
        return true;
    }

    public void Dispose()
    {
        if (Current != this) return;
        OnUi(() =>
        {
            shown?.SendDisappearing();
            var disposing = mauiApp?.DisposeAsync().AsTask();
            while (disposing is { IsCompleted: false }) loop.RunOne(10);
            return "";
        });
        Application.Current = null;
        Current = null;
    }

    sealed record PlatformApp(IServiceProvider Services, IApplication Application) : IPlatformApplication;

    // A handler that only carries the MauiContext, so Shell can create routed pages through DI.
    sealed class WindowHandler(IMauiContext context) : IElementHandler
    {
        /// <summary>
        /// PlatformView is the handler itself, not a native window as with MAUI's WindowHandler.
        /// </summary>
        public object PlatformView => this;
        public IElement? VirtualView { get; private set; }
        public IMauiContext? MauiContext => context;
        /// <summary>
        /// The argument is ignored here, so MauiContext stays the one given to the constructor.
        /// MAUI's element handlers store the context passed to SetMauiContext.
        /// </summary>
        public void SetMauiContext(IMauiContext mauiContext) { }
        public void SetVirtualView(IElement view) => VirtualView = view;
        /// <summary>
        /// UpdateValue and Invoke do nothing here, so window property changes and commands never
        /// reach a platform window. MAUI's WindowHandler maps them onto the native window.
        /// </summary>
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args = null) { }
        public void DisconnectHandler() => VirtualView = null;
    }
}
