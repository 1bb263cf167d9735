// Stand-in for the phone's screen and fingers: the console host. It starts the app as the platform does
// (MauiApp → App → its Window → Shell), prints the visible elements, and reads one command a line:
// show | tap <target> | type <target> <text> | enter <target> | toggle <target> | back
// tab <title> | net on|off | photo <file>|none | quit          (<target>: x:Name, visible text or [n])
// A Picker the app opens no popup for (today GidecekIsletmeTuruPicker) is the phone's own list:
// `type <picker> <row text>` chooses a row.
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;

namespace Microsoft.Maui.Hosting;

public sealed class ConsoleHost : IDisposable
{
    readonly List<Element> _shown = new();
    int _browserSeen;

    ConsoleHost() => Ui = new UiThread { AwaitingUser = () => Window.Navigation.ModalStack.Count > 0 };

    public UiThread Ui { get; }
    public MauiApp App { get; private set; } = null!;
    public Window Window { get; private set; } = null!;

    /// <summary>The page the user sees: the top modal page, else the shown page.</summary>
    public Page? TopPage => Window.Navigation.ModalStack.LastOrDefault() ?? Window.Navigation.CurrentPage;

    public static ConsoleHost Start(Func<MauiApp> createMauiApp)
    {
        var host = new ConsoleHost();
        host.Ui.Invoke(() =>
        {
            host.App = createMauiApp();
            var app = (Application)host.App.Services.GetRequiredService<IApplication>();
            host.Window = app.OpenWindow();
            return true;
        });
        host.Ui.WaitSettled();
        return host;
    }

    public static void Run(Func<MauiApp> createMauiApp)
    {
        using var host = Start(createMauiApp);
        Console.WriteLine(host.Screen());
        while (Console.ReadLine() is { } line)
        {
            if (line.Trim() == "quit") break;
            if (line.Trim().Length == 0) continue;
            Console.WriteLine("> " + line.Trim());
            Console.WriteLine(host.Do(line));
        }
    }

    /// <summary>Runs one command, lets the UI settle and returns the screen.</summary>
    public string Do(string command)
    {
        string? problem = null;
        Ui.Post(_ =>
        {
            try { problem = Execute(command.Trim()); }
            catch (Exception ex) { problem = ex.Message; }
        }, null);
        Ui.WaitSettled();
        var screen = Screen();
        return problem == null ? screen : $"? {problem}\n{screen}";
    }

    string? Execute(string command)
    {
        var verb = command.Split(' ', 2)[0];
        var rest = command.Length > verb.Length ? command[(verb.Length + 1)..].Trim() : "";
        switch (verb)
        {
            case "show":
                return null;
            case "back":
                return Window.Navigation.SendBackButton() ? null : "Geri: kapatılacak sayfa yok.";
            case "net":
                Connectivity.SetNetworkAccess(rest == "off" ? NetworkAccess.None : NetworkAccess.Internet);
                return null;
            case "photo":
                MediaPicker.NextPhoto = rest == "none" ? null : rest;
                return null;
            case "tab":
                var tab = Shell.Current?.AllContents.FirstOrDefault(c => c.Title == rest);
                if (tab == null) return $"Sekme yok: {rest}";
                _ = Shell.Current!.GoToAsync("//" + tab.Route);
                return null;
            case "tap":
                return Tap(Find(rest));
            case "enter":
                (Find(rest) as Entry ?? throw new InvalidOperationException($"Entry değil: {rest}")).SendCompleted();
                return null;
            case "toggle":
                var sw = Find(rest) as Switch ?? throw new InvalidOperationException($"Switch değil: {rest}");
                sw.IsToggled = !sw.IsToggled;
                return null;
            case "type":
                var space = rest.IndexOf(' ');
                var target = Find(space < 0 ? rest : rest[..space]);
                var text = space < 0 ? "" : rest[(space + 1)..];
                return Type(target, text);
            default:
                return $"Bilinmeyen komut: {verb}";
        }
    }

    static string? Tap(Element element)
    {
        switch (element)
        {
            case Button b:
                if (!b.IsEnabled) return "Düğme pasif.";
                b.SendClicked();
                return null;
            case Switch s:
                s.IsToggled = !s.IsToggled;
                return null;
            case Picker or Entry:
                ((VisualElement)element).Focus();
                return null;
        }
        var tappable = TappableAncestor(element) ?? throw new InvalidOperationException("Dokunulacak bir şey yok.");
        foreach (var tap in tappable.GestureRecognizers.OfType<TapGestureRecognizer>()) tap.SendTapped(tappable);
        return null;
    }

    /// <summary>An Entry gets the text; a Picker without the app's popup gets the row with that text (the native list).</summary>
    static string? Type(Element element, string text)
    {
        switch (element)
        {
            case Entry entry:
                if (!entry.IsEnabled || entry.IsReadOnly) return "Alan düzenlenemez.";
                entry.Focus();
                entry.Text = text;
                return null;
            case Picker picker when picker.ItemsSource != null:
                var rows = picker.ItemsSource.Cast<object>().Select(picker.DisplayText).ToList();
                var index = rows.FindIndex(r => r == text);
                if (index < 0) index = rows.FindIndex(r => r.Contains(text, StringComparison.OrdinalIgnoreCase));
                if (index < 0) return $"Listede yok: {text}";
                picker.SelectedIndex = index;
                return null;
            default:
                return "Yazılamaz.";
        }
    }

    static View? TappableAncestor(Element? e)
    {
        for (; e != null; e = e.Parent)
            if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()) return v;
        return null;
    }

    Element Find(string target)
    {
        target = target.Trim();
        if (target.StartsWith('[') && target.EndsWith(']') && int.TryParse(target[1..^1], out var n) && n >= 1 && n <= _shown.Count)
            return _shown[n - 1];
        var visible = Visible(TopPage).ToList();
        return visible.FirstOrDefault(e => e.XName == target)
            ?? visible.FirstOrDefault(e => TextOf(e) == target)
            ?? visible.FirstOrDefault(e => TextOf(e)?.Contains(target, StringComparison.OrdinalIgnoreCase) == true)
            ?? throw new InvalidOperationException($"Bulunamadı: {target}");
    }

    static string? TextOf(Element e) => e switch
    {
        Label l => l.Text,
        Button b => b.Text,
        Entry en => en.Placeholder,
        _ => null
    };

    static IEnumerable<Element> Visible(Element? root)
    {
        if (root == null || root is VisualElement { IsVisible: false }) yield break;
        yield return root;
        foreach (var child in root.LogicalChildren)
            foreach (var e in Visible(child))
                yield return e;
    }

    public string Screen() => Ui.Invoke(Render);

    string Render()
    {
        var sb = new StringBuilder();
        _shown.Clear();
        var shell = Shell.Current;
        var page = Window.Navigation.CurrentPage;
        sb.AppendLine($"=== {page?.GetType().Name} ({shell?.CurrentRoute}) | tema: {Application.Current?.RequestedTheme} | ağ: {Connectivity.Current.NetworkAccess} ===");
        RenderPage(sb, page);
        if (shell?.CurrentContent?.TabBar is { } tabs && Shell.GetTabBarIsVisible(page!) && Window.Navigation.NavigationStack.Count == 0)
            sb.AppendLine("Sekmeler: " + string.Join(" | ", tabs.Items.Select(t => t == shell.CurrentContent ? $"[{t.Title}]" : t.Title)));
        foreach (var modal in Window.Navigation.ModalStack)
        {
            sb.AppendLine($"=== modal: {modal.GetType().Name} ===");
            RenderPage(sb, modal);
        }
        foreach (var alert in Window.Alerts) sb.AppendLine("! Uyarı: " + alert);
        Window.Alerts.Clear();
        foreach (var uri in Browser.Opened.Skip(_browserSeen)) sb.AppendLine("! Tarayıcı açıldı: " + uri);
        _browserSeen = Browser.Opened.Count;
        while (Ui.Errors.TryDequeue(out var ex)) sb.AppendLine("! Beklenmeyen hata: " + ex.Message);
        return sb.ToString().TrimEnd();
    }

    void RenderPage(StringBuilder sb, Page? page)
    {
        foreach (var e in Visible(page))
        {
            var line = Describe(e);
            if (line == null) continue;
            _shown.Add(e);
            var name = e.XName == null ? "" : " " + e.XName;
            var disabled = e is VisualElement { IsEnabled: false } ? " (pasif)" : "";
            sb.AppendLine($"[{_shown.Count}] {e.GetType().Name}{name}: {line}{disabled}");
        }
    }

    static string? Describe(Element e) => e switch
    {
        Label l => string.IsNullOrEmpty(l.Text) ? null : l.Text,
        Button b => $"[{b.Text}]",
        Entry en => $"\"{(en.IsPassword ? new string('•', en.Text?.Length ?? 0) : en.Text)}\" ({en.Placeholder})",
        Picker p => p.SelectedItem != null ? p.DisplayText(p.SelectedItem) : $"({p.Title ?? "Seçiniz"})",
        Switch s => s.IsToggled ? "Açık" : "Kapalı",
        ActivityIndicator a => a.IsRunning ? "çalışıyor" : null,
        Image i => i.Source?.ToString() is { Length: > 0 } src ? src : null,
        View v when v.GestureRecognizers.OfType<TapGestureRecognizer>().Any() => "(dokun)" + StyleKey(v),
        _ => null
    };

    /// <summary>Closing the app: open modal pages get the back button first, so nothing waits on them.</summary>
    /// <summary>The resource key of the element's style, so a chip shows which one is active.</summary>
    static string StyleKey(VisualElement e) =>
        e.Style != null && Application.Current != null && AllResources(Application.Current.Resources).FirstOrDefault(r => r.Value == e.Style).Key is { } key
            ? $" {{{key}}}" : "";

    static IEnumerable<KeyValuePair<string, object>> AllResources(ResourceDictionary d) => d.Concat(d.MergedDictionaries.SelectMany(AllResources));

    public void Dispose()
    {
        for (var i = 0; i < 10 && Ui.Invoke(() => Window.Navigation.ModalStack.Count) > 0; i++)
        {
            Ui.Invoke(Window.Navigation.SendBackButton);
            Ui.WaitSettled();
        }
        Ui.Dispose();
    }
}
