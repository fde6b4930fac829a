// Stand-in for a MAUI platform (no MAUI workload or device exists here): it does a platform's
// part and no more. It sets what Essentials leaves unimplemented on plain net10.0 (a dispatcher,
// the main thread, preferences kept in a JSON file in a data folder) and the platform's named font
// sizes, starts the app, creates and activates its window, shows and answers its dialogs, and
// prints the page shown.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace QRBooking.Host;

public static class Program
{
    /// <summary>Each dialog shown since the app started, as "Title: Message".</summary>
    public static readonly ConcurrentQueue<string> Dialogs = new ConcurrentQueue<string>();

    /// <summary>Whether a dialog is answered with its cancel button rather than its accept button.</summary>
    public static bool PressCancel;

    public static void Main(string[] args)
    {
        string dataFolder = args.Length > 0 ? args[0] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QRBooking");
        App app = Start(dataFolder);
        Page page = Shown(app);
        Console.WriteLine(App.mp.m_szName);
        foreach (Button button in page.GetVisualTreeDescendants().OfType<Button>().Where(IsShown))
        {
            Console.WriteLine("[" + button.Text + "]");
        }
    }

    /// <summary>Starts the app as a platform does, with its preferences in dataFolder.</summary>
    public static App Start(string dataFolder)
    {
        Directory.CreateDirectory(dataFolder);
        DispatcherProvider.SetCurrent(HostDispatcher.Instance);
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { (Func<bool>)(() => true), (Action<Action>)(action => action()) });
        typeof(Preferences).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { new FilePreferences(Path.Combine(dataFolder, "preferences.json")) });
        DependencyService.RegisterSingleton<IFontNamedSizeService>(new NamedSizes());
        Dialogs.Clear();
        PressCancel = false;

        MauiApp mauiApp = MauiProgram.CreateMauiApp();
        MauiContext context = new MauiContext(new HostServices(mauiApp.Services));
        App app = (App)mauiApp.Services.GetRequiredService<IApplication>();
        // A page's dialog reaches the window once the page has a handler; a NavigationPage gets
        // none, because with one its navigation would wait on a platform.
        app.PageAppearing += (sender, page) =>
        {
            if (page is ContentPage && page.Handler == null)
                SetHandler(page, new HostViewHandler(), context);
        };
        Window window = (Window)((IApplication)app).CreateWindow(new ActivationState(context));
        SetHandler(window, new HostWindowHandler(), context);
        SetHandler(window.Page, new HostViewHandler(), context);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        return app;
    }

    static void SetHandler(Element element, IElementHandler handler, IMauiContext context)
    {
        handler.SetMauiContext(context);
        element.Handler = handler;
    }

    /// <summary>A dialog as a user sees it and presses its accept button, or cancel where told to.</summary>
    static Task<bool> ShowAlert(Page page, AlertArguments alert)
    {
        string text = alert.Title + ": " + alert.Message;
        Console.WriteLine(text);
        Dialogs.Enqueue(text);
        return Task.FromResult(alert.Accept != null && !PressCancel);
    }

    /// <summary>The app's services, with the host's dialogs under the key that the window asks for.</summary>
    class HostServices(IServiceProvider services) : IKeyedServiceProvider
    {
        public object GetService(Type serviceType) => services.GetService(serviceType);

        public object GetKeyedService(Type serviceType, object serviceKey) =>
            serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) && Equals(serviceKey, "Microsoft.Maui.Controls.DisplayAlert")
                ? (Func<Page, AlertArguments, Task<bool>>)ShowAlert
                : ((IKeyedServiceProvider)services).GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException("No service " + serviceType + " under " + serviceKey);
    }

    /// <summary>The page on top of the selected tab.</summary>
    public static Page Shown(App app)
    {
        Page page = app.Windows[0].Page;
        if (page is TabbedPage tabs)
            page = tabs.CurrentPage;
        if (page is NavigationPage navigation)
            page = navigation.CurrentPage;
        return page;
    }

    public static bool IsShown(VisualElement element)
    {
        for (Element e = element; e != null; e = e.Parent)
        {
            if (e is VisualElement visual && !visual.IsVisible)
                return false;
        }
        return true;
    }
}

/// <summary>Runs every action on the calling thread: the host has no UI thread of its own.</summary>
class HostDispatcher : IDispatcher, IDispatcherProvider
{
    public static readonly HostDispatcher Instance = new HostDispatcher();

    public bool IsDispatchRequired => false;

    public IDispatcher GetForCurrentThread() => this;

    public bool Dispatch(Action action)
    {
        action();
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => action());
        return true;
    }

    public IDispatcherTimer CreateTimer() => throw new NotSupportedException("No page of the app uses a timer.");
}

/// <summary>A window handler with no platform window behind it.</summary>
class HostWindowHandler() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow, HostWindowHandler>())
{
    protected override object CreatePlatformElement() => new object();
}

/// <summary>A page handler with no platform view behind it.</summary>
class HostViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, HostViewHandler>())
{
    protected override object CreatePlatformView() => new object();
}

/// <summary>The sizes that FontSize="Subtitle" and the like stand for.</summary>
class NamedSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small or NamedSize.Caption => 12,
        NamedSize.Medium or NamedSize.Body or NamedSize.Subtitle => 16,
        NamedSize.Large => 22,
        NamedSize.Title => 24,
        _ => 14
    };
}

/// <summary>Preferences kept as strings in a JSON file, so that they last from one start to the next.</summary>
class FilePreferences : IPreferences
{
    readonly string path;
    readonly Dictionary<string, string> values;

    public FilePreferences(string path)
    {
        this.path = path;
        values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
    }

    public bool ContainsKey(string key, string sharedName = null)
    {
        lock (values)
            return values.ContainsKey(key);
    }

    public void Remove(string key, string sharedName = null)
    {
        lock (values)
        {
            values.Remove(key);
            Save();
        }
    }

    public void Clear(string sharedName = null)
    {
        lock (values)
        {
            values.Clear();
            Save();
        }
    }

    public void Set<T>(string key, T value, string sharedName = null)
    {
        lock (values)
        {
            if (value == null)
                values.Remove(key);
            else
                values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string sharedName = null)
    {
        lock (values)
            return values.TryGetValue(key, out string value) ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
    }

    void Save() => File.WriteAllText(path, JsonSerializer.Serialize(values));
}
