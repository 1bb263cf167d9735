// Stand-in for MAUI's application, window, pages, Shell and navigation (Microsoft.Maui.Controls):
// Shell routes (//Route, registered routes, ..), navigation and modal stacks, Appearing/Disappearing,
// the back button, themes and alerts. Nothing is drawn: the console host reads the visible page.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui.Controls;

public interface IApplication { }

public class Application : Element, IApplication
{
    readonly List<Window> _windows = new();
    AppTheme _userAppTheme;

    public Application() => Current = this;

    public static Application? Current { get; set; }

    public ResourceDictionary Resources { get; set; } = new();
    public IReadOnlyList<Window> Windows => _windows;
    /// <summary>
    /// An Unspecified user theme reads as Light here. MAUI falls back to the platform's current
    /// theme.
    /// </summary>
    public AppTheme RequestedTheme => _userAppTheme == AppTheme.Unspecified ? AppTheme.Light : _userAppTheme;

    public AppTheme UserAppTheme
    {
        get => _userAppTheme;
        // Only the field changes: unlike MAUI, no RequestedThemeChanged is raised. Theme-dependent
        // values pick up the new theme only when they are next read.
        set
        {
            _userAppTheme = value;
        }
    }

    protected virtual Window CreateWindow(IActivationState? activationState) => throw new NotImplementedException();

    /// <summary>What the platform does at start: asks the app for its window and shows it.</summary>
    public Window OpenWindow()
    {
        var window = CreateWindow(null);
        _windows.Add(window);
        window.Parent = this;
        window.Navigation.ShowRoot();
        return window;
    }
}

public class Window : Element
{
    public Window() => Navigation = new NavigationProxy(this);
    public Window(Page page) : this() => Page = page;

    Page? _page;
    public Page? Page { get => _page; set { _page = value; Adopt(value); } }
    internal NavigationProxy Navigation { get; }

    /// <summary>Alerts shown with DisplayAlert.</summary>
    public List<string> Alerts { get; } = new();
}

public interface INavigation
{
    IReadOnlyList<Page> ModalStack { get; }
    IReadOnlyList<Page> NavigationStack { get; }
    Task PushAsync(Page page);
    Task PushAsync(Page page, bool animated);
    Task<Page?> PopAsync();
    Task<Page?> PopAsync(bool animated);
    Task PushModalAsync(Page page);
    Task PushModalAsync(Page page, bool animated);
    Task<Page?> PopModalAsync();
    Task<Page?> PopModalAsync(bool animated);
}

/// <summary>The one navigation of the window: the shown root page, its pushed pages and the modal pages.</summary>
public sealed class NavigationProxy : INavigation
{
    readonly Window _window;
    readonly List<Page> _stack = new();
    readonly List<Page> _modal = new();

    internal NavigationProxy(Window window) => _window = window;

    public IReadOnlyList<Page> ModalStack => _modal;
    public IReadOnlyList<Page> NavigationStack => _stack;

    /// <summary>The page under the modal pages: the top of the stack, else the root's shown page.</summary>
    public Page? CurrentPage => _stack.Count > 0 ? _stack[^1] : (_window.Page as Shell)?.CurrentContentPage ?? _window.Page;

    internal void ShowRoot()
    {
        if (_window.Page is Shell shell) shell.ShowFirst();
        else _window.Page?.SendAppearing();
    }

    public Task PushAsync(Page page) => PushAsync(page, true);

    public Task PushAsync(Page page, bool animated)
    {
        var previous = CurrentPage;
        page.Parent = _window.Page;
        _stack.Add(page);
        previous?.SendDisappearing();
        page.SendAppearing();
        return Task.CompletedTask;
    }

    public Task<Page?> PopAsync() => PopAsync(true);

    public Task<Page?> PopAsync(bool animated)
    {
        if (_stack.Count == 0) return Task.FromResult<Page?>(null);
        var page = _stack[^1];
        _stack.RemoveAt(_stack.Count - 1);
        page.SendDisappearing();
        CurrentPage?.SendAppearing();
        return Task.FromResult<Page?>(page);
    }

    internal void ClearStack()
    {
        foreach (var page in _stack) page.SendDisappearing();
        _stack.Clear();
    }

    public Task PushModalAsync(Page page) => PushModalAsync(page, true);

    public Task PushModalAsync(Page page, bool animated)
    {
        page.Parent = _window;
        _modal.Add(page);
        page.SendAppearing();
        return Task.CompletedTask;
    }

    public Task<Page?> PopModalAsync() => PopModalAsync(true);

    public Task<Page?> PopModalAsync(bool animated)
    {
        if (_modal.Count == 0) return Task.FromResult<Page?>(null);
        var page = _modal[^1];
        _modal.RemoveAt(_modal.Count - 1);
        page.SendDisappearing();
        return Task.FromResult<Page?>(page);
    }

    /// <summary>The hardware back button: the top page may handle it, else it is popped.</summary>
    public bool SendBackButton()
    {
        var top = _modal.Count > 0 ? _modal[^1] : _stack.Count > 0 ? _stack[^1] : null;
        if (top == null) return CurrentPage?.SendBackButtonPressed() ?? false;
        if (top.SendBackButtonPressed()) return true;
        if (_modal.Count > 0) PopModalAsync(false);
        else PopAsync(false);
        return true;
    }
}

public class Page : VisualElement
{
    public string? Title { get; set; }
    public event EventHandler? Appearing;
    public event EventHandler? Disappearing;

    public virtual INavigation Navigation => FindWindow()?.Navigation ?? (INavigation)new NavigationProxy(new Window());

    internal Window? FindWindow()
    {
        for (Element? e = this; e != null; e = e.Parent)
            if (e is Window w) return w;
        return Application.Current?.Windows.FirstOrDefault();
    }

    protected virtual void OnAppearing() { }
    protected virtual void OnDisappearing() { }
    protected virtual bool OnBackButtonPressed() => false;

    public void SendAppearing()
    {
        OnAppearing();
        Appearing?.Invoke(this, EventArgs.Empty);
    }

    public void SendDisappearing()
    {
        OnDisappearing();
        Disappearing?.Invoke(this, EventArgs.Empty);
    }

    public bool SendBackButtonPressed() => OnBackButtonPressed();

    public Task DisplayAlert(string title, string message, string cancel)
    {
        FindWindow()?.Alerts.Add($"{title}: {message} [{cancel}]");
        return Task.CompletedTask;
    }

    public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
    {
        FindWindow()?.Alerts.Add($"{title}: {message} [{accept}/{cancel}]");
        // Records the alert and returns false at once, as if cancel were chosen. MAUI's task
        // completes only when the user picks a button, and gives true for accept.
        return Task.FromResult(false);
    }
}

[ContentProperty(nameof(Content))]
public class ContentPage : Page
{
    View? _content;
    public View? Content { get => _content; set { _content = value; Adopt(value); } }
    public override IEnumerable<Element> LogicalChildren => _content is null ? [] : [_content];
}

public class DataTemplate
{
    readonly Func<object>? _factory;
    readonly Type? _type;

    public DataTemplate() { }
    public DataTemplate(Type type) => _type = type;
    public DataTemplate(Func<object> loadTemplate) => _factory = loadTemplate;

    public object CreateContent()
    {
        if (_factory != null) return _factory();
        var services = MauiApp.CurrentServices;
        return services != null ? ActivatorUtilities.GetServiceOrCreateInstance(services, _type!) : Activator.CreateInstance(_type!)!;
    }
}

public static class Routing
{
    internal static readonly Dictionary<string, Type> Routes = new();
    public static void RegisterRoute(string route, Type type) => Routes[route] = type;
}

public abstract class BaseShellItem : Element
{
    public string? Title { get; set; }
    public string? Route { get; set; }
    public ImageSource? Icon { get; set; }
}

public class ShellContent : BaseShellItem
{
    Page? _page;
    public DataTemplate? ContentTemplate { get; set; }
    public object? Content { get; set; }
    internal TabBar? TabBar { get; set; }

    /// <summary>The page is created once, then kept, as MAUI keeps a ShellContent's page.</summary>
    internal Page GetOrCreatePage(Shell shell)
    {
        if (_page == null)
        {
            _page = Content as Page ?? (Page)ContentTemplate!.CreateContent();
            _page.Parent = shell;
        }
        return _page;
    }
}

[ContentProperty(nameof(Items))]
public class TabBar : BaseShellItem
{
    public TabBar() => Items = new ElementList<ShellContent>(this);
    public IList<ShellContent> Items { get; }
}

public enum FlyoutBehavior { Disabled, Flyout, Locked }
public enum PresentationMode { NotAnimated, Animated, Modal, ModalAnimated, ModalNotAnimated }

[ContentProperty(nameof(Items))]
public class Shell : Page
{
    public static readonly BindableProperty NavBarIsVisibleProperty = BindableProperty.CreateAttached("NavBarIsVisible", typeof(bool), typeof(Shell), true);
    public static readonly BindableProperty TabBarIsVisibleProperty = BindableProperty.CreateAttached("TabBarIsVisible", typeof(bool), typeof(Shell), true);
    public static readonly BindableProperty FlyoutBehaviorProperty = BindableProperty.CreateAttached("FlyoutBehavior", typeof(FlyoutBehavior), typeof(Shell));
    public static readonly BindableProperty PresentationModeProperty = BindableProperty.CreateAttached("PresentationMode", typeof(PresentationMode), typeof(Shell));

    public static void SetNavBarIsVisible(BindableObject obj, bool value) => obj.SetValue(NavBarIsVisibleProperty, value);
    public static void SetTabBarIsVisible(BindableObject obj, bool value) => obj.SetValue(TabBarIsVisibleProperty, value);
    public static bool GetTabBarIsVisible(BindableObject obj) => (bool)obj.GetValue(TabBarIsVisibleProperty);
    public static void SetFlyoutBehavior(BindableObject obj, FlyoutBehavior value) => obj.SetValue(FlyoutBehaviorProperty, value);
    public static void SetPresentationMode(BindableObject obj, PresentationMode value) => obj.SetValue(PresentationModeProperty, value);

    public Shell() => Items = new ElementList<BaseShellItem>(this);

    public static Shell? Current => Application.Current?.Windows.FirstOrDefault()?.Page as Shell;

    public IList<BaseShellItem> Items { get; }

    /// <summary>The ShellContent shown now and its route.</summary>
    public ShellContent? CurrentContent { get; private set; }
    public Page? CurrentContentPage => CurrentContent?.GetOrCreatePage(this);
    public Page? CurrentPage => ((NavigationProxy)Navigation).CurrentPage;

    /// <summary>Every ShellContent, those inside a TabBar included, in order.</summary>
    public IEnumerable<ShellContent> AllContents => Items.SelectMany(i => i switch
    {
        ShellContent c => [c],
        TabBar t => t.Items.Select(c => { c.TabBar = t; return c; }),
        _ => Enumerable.Empty<ShellContent>()
    });

    public string CurrentRoute => "//" + CurrentContent?.Route +
        string.Concat(Navigation.NavigationStack.Select(p => "/" + p.GetType().Name));

    internal void ShowFirst() => Show(AllContents.First());

    void Show(ShellContent content)
    {
        var nav = (NavigationProxy)Navigation;
        if (CurrentContent == content && nav.NavigationStack.Count == 0) return;
        nav.ClearStack();
        if (CurrentContent != null && CurrentContent != content) CurrentContentPage?.SendDisappearing();
        CurrentContent = content;
        CurrentContentPage!.SendAppearing();
    }

    public Task GoToAsync(string state) => GoToAsync(state, true);

    public async Task GoToAsync(string state, bool animate)
    {
        // Anything after '?' is dropped, so query parameters never reach the target page. MAUI
        // passes them on to that page.
        var route = state.Split('?')[0];
        if (route.StartsWith("//"))
        {
            // Only the first segment after '//' is used. MAUI would also push any further route
            // segments, such as a registered page after the root.
            var name = route.TrimStart('/').Split('/')[0];
            var content = AllContents.FirstOrDefault(c => c.Route == name)
                ?? throw new ArgumentException($"Route bulunamadı: {state}");
            Show(content);
            return;
        }

        foreach (var part in route.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == "..")
            {
                await Navigation.PopAsync(animate);
                continue;
            }
            if (!Routing.Routes.TryGetValue(part, out var type))
                throw new ArgumentException($"Route bulunamadı: {state}");
            // Every registered page is pushed onto the navigation stack, and a PresentationMode
            // set on the page is not read. MAUI shows a page marked Modal on the modal stack
            // instead.
            await Navigation.PushAsync((Page)new DataTemplate(type).CreateContent(), animate);
        }
    }
}
