// The host that stands in for the Android phone platform to run the app on this machine:
// one run of the app (its MauiApp, App and window) and the user's and the web page's input to it.
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;

namespace RALNEVEX.Host;

/// <summary>
/// Starts the app as the phone would and drives it: each command prints a short result line and,
/// when the screen changed, the top page as text. Printed lines go to Console and to Lines.
/// Commands may be called from any thread; they run on the UI loop.
/// </summary>
public sealed class HostSession
{
    /// <summary>The latest started session (the launcher and unhandled UI errors print there).</summary>
    public static HostSession Current { get; private set; }

    readonly List<string> lines = new();
    readonly Dictionary<string, string> pageAnswers = new();
    string lastShown;

    public MauiApp MauiApp { get; private set; }
    public Microsoft.Maui.Controls.Application App { get; private set; }
    public Window Window { get; private set; }
    public UiLoop Loop => HostPlatform.Loop;
    /// <summary>The App's first page's NavigationPage (the window's page).</summary>
    public NavigationPage NavigationPage => Run(() => Window?.Page as NavigationPage);
    /// <summary>The page the user sees: the top modal page, else the top of the navigation stack.</summary>
    public Page TopPage => Run(() => FindTopPage());
    /// <summary>Every line printed so far: web view URLs, scripts, opened URLs, results, screens.</summary>
    public IReadOnlyList<string> Lines { get { lock (lines) return lines.ToArray(); } }

    /// <summary>
    /// Sets up the platform (once per process), then MauiProgram.CreateMauiApp(), the App, its window,
    /// OnStart; pushes pageClass (e.g. "SettingPages.SettingsPage") over the first page if given.
    /// </summary>
    public static HostSession Start(string dataFolder, string pageClass = null)
    {
        HostPlatform.Setup();
        HostPlatform.UseDataFolder(dataFolder);
        var session = new HostSession();
        Current = session;
        session.Run(() => session.Boot());
        if (!string.IsNullOrEmpty(pageClass))
            session.Run(() => session.PushPage(pageClass)).GetAwaiter().GetResult();
        session.Settle();
        session.lastShown = session.Run(() => Render(session.FindTopPage()));
        return session;
    }

    void Boot()
    {
        MauiApp = RALNEVEX.MauiProgram.CreateMauiApp();
        HostPlatform.PlugEssentials();
        App = (Microsoft.Maui.Controls.Application)MauiApp.Services.GetRequiredService<IApplication>();
        var context = new MauiContext(new LayeredServiceProvider(LayeredServiceProvider.Dialogs(this), MauiApp.Services));
        // The window reports first, so it has its handler before its pages get theirs (dialogs need that order).
        App.DescendantAdded += (s, e) =>
        {
            if (e.Element is Window w) { if (w.Handler == null) w.Handler = new StandInWindowHandler(context); }
            else if (e.Element is VisualElement ve && ve.Handler == null) ve.Handler = new StandInHandler(this, context);
        };
        Window = (Window)((IApplication)App).CreateWindow(null);
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
    }

    async Task PushPage(string pageClass)
    {
        var assembly = typeof(RALNEVEX.App).Assembly;
        var type = assembly.GetType("RALNEVEX." + pageClass) ?? assembly.GetType(pageClass);
        if (type == null || !typeof(Page).IsAssignableFrom(type))
            throw new ArgumentException($"no page class {pageClass} in namespace RALNEVEX");
        await Window.Page.Navigation.PushAsync((Page)Activator.CreateInstance(type));
    }

    // ---- running code on the UI loop ----

    public Task Run(Func<Task> work) => Loop.InvokeAsync(async () => { await work(); return 0; });
    public T Run<T>(Func<T> work) => Loop.Invoke(work);
    public void Run(Action work) => Loop.Invoke(() => { work(); return 0; });

    public void Print(string text)
    {
        lock (lines) lines.AddRange(text.Split('\n'));
        Console.WriteLine(text);
    }

    internal void PrintError(Exception ex)
    {
        if (ex is TargetInvocationException { InnerException: not null } tie) ex = tie.InnerException;
        Print("error: " + ex.GetType().Name + ": " + ex.Message);
        Console.Error.WriteLine(ex);
    }

    /// <summary>Lets the UI loop run what the last command queued (handlers, awaits, dispatches).</summary>
    void Settle()
    {
        if (!Loop.IsDispatchRequired) return;
        for (int i = 0; i < 5; i++) { Thread.Sleep(20); Loop.Invoke(() => 0); }
    }

    // ---- the commands ----

    /// <summary>Prints and returns the top page as text.</summary>
    public string Show()
    {
        var text = Run(() => Render(FindTopPage()));
        lastShown = text;
        Print(text);
        return text;
    }

    /// <summary>Clicks a visible button by text or x:Name, else taps the TapGestureRecognizer of an element with that x:Name or a label with that text,
    /// else a TapGestureRecognizer whose Tapped handler has that method name (an unnamed tap area, e.g. "OpenMenu").</summary>
    /// A target "X in P" picks the X inside the panel (the nearest enclosing ContentView) that shows a label P.
    public string Tap(string target) => Command(() =>
    {
        var page = FindTopPage();
        var parts = target.Split(" in ", 2);
        Element scope = page;
        if (parts.Length == 2)
        {
            scope = Visible(page, rows: true).OfType<Label>().Where(l => LabelText(l) == parts[1])
                .Select(l => (Element)Ancestors(l).OfType<ContentView>().FirstOrDefault()).FirstOrDefault(v => v != null);
            if (scope == null) return ($"tap: no panel {parts[1]}", null);
            target = parts[0];
        }
        foreach (var e in Visible(page, rows: true))
            if (e is Button b && (b.Text == target || NameOf(b) == target) && (scope == page || Ancestors(b).Contains(scope)))
                return b.IsEnabled ? ($"tap: button {target}", () => b.SendClicked()) : ($"tap: button {target} is disabled", null);
        foreach (var e in Visible(page, rows: true))
            if (NameOf(e) == target || (e is Label l && LabelText(l) == target))
                for (Element x = e; x != null && x != page.Parent; x = x.Parent)
                    if (x is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap)
                        return ($"tap: {target} ({v.GetType().Name} tap gesture)", () => SendTapped(tap, v));
        foreach (var e in Visible(page, rows: true))
            if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault(t => TappedHandlers(t).Contains(target)) is TapGestureRecognizer tap)
                return ($"tap: {target} ({v.GetType().Name} tap gesture)", () => SendTapped(tap, v));
        return ($"tap: no button or tap target {target}", null);
    });

    /// <summary>Sets the text of a visible entry found by x:Name.</summary>
    public string Type(string entryName, string text) => Command(() =>
        FindEntry(entryName) is Entry entry
            ? ($"type: {entryName} = {text}", () => entry.Text = text)
            : ($"type: no entry {entryName}", null));

    /// <summary>Sends Completed (the keyboard's done key) on a visible entry found by x:Name.</summary>
    public string Done(string entryName) => Command(() =>
        FindEntry(entryName) is Entry entry
            ? ($"done: {entryName}", () => entry.SendCompleted())
            : ($"done: no entry {entryName}", null));

    /// <summary>Selects (taps) the first visible list row whose text contains the given text.</summary>
    public string Select(string rowText) => Command(() =>
    {
        foreach (var list in Visible(FindTopPage(), rows: false).Where(e => e is ListView || e is ItemsView))
            foreach (var row in Rows(list))
            {
                var text = RowText(row);
                if (!text.Contains(rowText, StringComparison.Ordinal)) continue;
                switch (list)
                {
                    case ListView lv:
                        return ($"select: {text}", () => lv.NotifyRowTapped(row.Index, row.Cell));
                    case SelectableItemsView sv when sv.SelectionMode == SelectionMode.Multiple:
                        return ($"select: {text}", () => sv.SelectedItems.Add(row.Item));
                    case SelectableItemsView sv when sv.SelectionMode == SelectionMode.Single:
                        return ($"select: {text}", () => sv.SelectedItem = row.Item);
                    default:
                        return ($"select: {text} is not selectable", null);
                }
            }
        return ($"select: no row with {rowText}", null);
    });

    /// <summary>The back key: pops the top modal page, else the top page of the navigation stack.</summary>
    public string Back() => Command(() =>
    {
        var navigation = Window.Page.Navigation;
        if (navigation.ModalStack.Count > 0)
            return ($"back: from {PageName(navigation.ModalStack[^1])}", () => _ = navigation.PopModalAsync());
        if (Window.Page is NavigationPage nav && nav.Navigation.NavigationStack.Count > 1)
            return ($"back: from {PageName(nav.CurrentPage)}", () => _ = nav.PopAsync());
        return ("back: nothing to go back to", null);
    });

    /// <summary>A message from the web page to the app: HybridWebView.InvokeAction, called off the UI thread as Android's jsBridge does.</summary>
    public string Js(string message) => Command(() =>
    {
        foreach (var page in AllPages())
            foreach (var web in page.GetVisualTreeDescendants().OfType<WebView>())
                if (web.GetType().GetMethod("InvokeAction", new[] { typeof(string) }) is MethodInfo invoke)
                    return ($"js: {message}", () => invoke.Invoke(web, new object[] { message }));
        return ("js: no web view with InvokeAction in the app", null);
    }, bridgeThread: true);

    /// <summary>What a script starting with scriptStart returns from the page ("null" for null).</summary>
    public string SetPageAnswer(string scriptStart, string answer)
    {
        lock (pageAnswers) pageAnswers[scriptStart] = answer;
        var line = $"page: {scriptStart} = {answer}";
        Print(line);
        return line;
    }

    /// <summary>Lets the app run for a while (timers, uploads, BLE), then shows the page if it changed.</summary>
    public string Wait(double seconds)
    {
        var line = $"wait: {seconds} s";
        Print(line);
        if (Loop.IsDispatchRequired) Thread.Sleep(TimeSpan.FromSeconds(seconds));
        Settle();
        ShowIfChanged();
        return line;
    }

    /// <summary>The answer for a script the app runs in the page: the longest matching `page` start, else null.</summary>
    public string PageAnswerFor(string script)
    {
        lock (pageAnswers)
            return pageAnswers.Where(a => script.TrimStart().StartsWith(a.Key, StringComparison.Ordinal))
                              .OrderByDescending(a => a.Key.Length).Select(a => a.Value).FirstOrDefault();
    }

    /// <summary>Finds the target on the UI loop, prints the result line, acts, lets the app settle, shows the page if it changed.</summary>
    string Command(Func<(string line, Action act)> find, bool bridgeThread = false)
    {
        Action act = null;
        bool offLoop = bridgeThread && Loop.IsDispatchRequired;
        var line = Run(() =>
        {
            var found = find();
            Print(found.line);
            act = found.act;
            if (act != null && !offLoop)
                try { act(); } catch (Exception ex) { PrintError(ex); }
            return found.line;
        });
        if (act == null) return line;
        if (offLoop)
            try { Task.Run(act).GetAwaiter().GetResult(); } catch (Exception ex) { PrintError(ex); }
        Settle();
        ShowIfChanged();
        return line;
    }

    void ShowIfChanged()
    {
        var text = Run(() => Render(FindTopPage()));
        if (text == lastShown) return;
        lastShown = text;
        Print(text);
    }

    // ---- reading the screen ----

    Page FindTopPage()
    {
        Page page = Window?.Page;
        if (page == null) return null;
        if (page.Navigation.ModalStack.Count > 0) page = page.Navigation.ModalStack[^1];
        while (true)
        {
            var inner = page switch
            {
                NavigationPage n => n.CurrentPage,
                FlyoutPage f => f.Detail,
                MultiPage<Page> m => m.CurrentPage,
                _ => null,
            };
            if (inner == null) return page;
            page = inner;
        }
    }

    /// <summary>Every page that exists in the window: modal pages and navigation stacks, top first.</summary>
    IEnumerable<Page> AllPages()
    {
        var root = Window.Page;
        foreach (var page in root.Navigation.ModalStack.Reverse().Append(root))
        {
            if (page is NavigationPage nav)
                foreach (var p in nav.Navigation.NavigationStack.Reverse()) yield return p;
            yield return page;
        }
    }

    static string PageName(Page page)
    {
        var name = page.GetType().FullName;
        return name.StartsWith("RALNEVEX.") ? name["RALNEVEX.".Length..] : name;
    }

    static string Render(Page page)
    {
        if (page == null) return "screen: (none)";
        var sb = new StringBuilder("screen: " + PageName(page));
        if (!string.IsNullOrEmpty(page.Title)) sb.Append(" \"").Append(page.Title).Append('"');
        foreach (var e in Visible(page, rows: false))
        {
            switch (e)
            {
                case Label l: sb.Append("\n  label: ").Append(Indent(LabelText(l))); break;
                case Button b: sb.Append("\n  button: ").Append(b.Text).Append(NameOf(b) is string n ? " (" + n + ")" : ""); break;
                case Entry en: sb.Append("\n  entry: ").Append(NameOf(en)).Append(" = ").Append(en.Text); break;
                case ListView or ItemsView:
                    foreach (var row in Rows(e)) sb.Append("\n  row: ").Append(Indent(RowText(row)));
                    break;
            }
        }
        return sb.ToString();
    }

    static string Indent(string text) => (text ?? "").TrimEnd().ReplaceLineEndings("\n    ");

    static string LabelText(Label label) =>
        label.Text ?? (label.FormattedText == null ? null : string.Concat(label.FormattedText.Spans.Select(s => s.Text)));

    /// <summary>Visible elements under root, pre-order (IsVisible up the tree); list rows only when asked.</summary>
    static IEnumerable<Element> Ancestors(Element e)
    {
        for (var x = e.Parent; x != null; x = x.Parent) yield return x;
    }

    static IEnumerable<Element> Visible(Element root, bool rows)
    {
        if (root == null || root is VisualElement { IsVisible: false }) yield break;
        yield return root;
        if (root is ListView or ItemsView)
        {
            if (rows)
                foreach (var row in Rows(root).Where(r => r.View != null))
                    foreach (var e in Visible(row.View, true)) yield return e;
            yield break;
        }
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren())
            if (child is Element element)
                foreach (var e in Visible(element, rows)) yield return e;
    }

    record struct Row(int Index, object Item, Cell Cell, View View);

    /// <summary>A ListView's cells (its own, bound to their items) or a CollectionView's items built from its template.</summary>
    static IEnumerable<Row> Rows(Element list)
    {
        if (list is ListView lv)
        {
            var cells = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
            for (int i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                yield return new Row(i, cell.BindingContext, cell, (cell as ViewCell)?.View);
            }
        }
        else if (list is ItemsView iv && iv.ItemsSource != null)
        {
            int i = 0;
            foreach (var item in iv.ItemsSource)
            {
                var template = iv.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, iv) : iv.ItemTemplate;
                var view = template?.CreateContent() as View;
                if (view != null) view.BindingContext = item;
                yield return new Row(i++, item, null, view);
            }
        }
    }

    /// <summary>A row's visible label texts (and [button] texts), else its item's ToString().</summary>
    static string RowText(Row row)
    {
        var parts = row.Cell is TextCell tc ? new[] { tc.Text, tc.Detail } :
            Visible(row.View, true).Select(e => e switch { Label l => LabelText(l), Button b => "[" + b.Text + "]", _ => null }).ToArray();
        var text = string.Join(" | ", parts.Where(p => !string.IsNullOrEmpty(p)));
        return text.Length > 0 ? text : row.Item?.ToString() ?? "";
    }

    Entry FindEntry(string name) => Visible(FindTopPage(), rows: true).OfType<Entry>().FirstOrDefault(e => NameOf(e) == name);

    /// <summary>An element's x:Name, from the XAML name scopes of it and its ancestors.</summary>
    static string NameOf(Element element)
    {
        for (Element owner = element; owner != null; owner = owner.Parent)
            if (NameScope.GetNameScope(owner) is NameScope scope && NameScopeValues?.GetValue(scope) is IDictionary<object, string> names
                && names.TryGetValue(element, out var name))
                return name;
        return null;
    }

    /// <summary>NameScope keeps its names both ways; _values is element to name (internal).</summary>
    static readonly FieldInfo NameScopeValues = typeof(NameScope).GetField("_values", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>The method names of a TapGestureRecognizer's Tapped handlers (its event's backing field).</summary>
    static IEnumerable<string> TappedHandlers(TapGestureRecognizer tap) =>
        (TappedField?.GetValue(tap) as Delegate)?.GetInvocationList().Select(d => d.Method.Name) ?? Enumerable.Empty<string>();

    static readonly FieldInfo TappedField = typeof(TapGestureRecognizer).GetField("Tapped", BindingFlags.Instance | BindingFlags.NonPublic);

    static readonly MethodInfo SendTappedMethod = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>TapGestureRecognizer.SendTapped is internal: runs its Command, then raises Tapped with the view as sender.</summary>
    static void SendTapped(TapGestureRecognizer tap, View view)
    {
        var args = new object[SendTappedMethod.GetParameters().Length];
        args[0] = view;
        SendTappedMethod.Invoke(tap, args);
    }
}
