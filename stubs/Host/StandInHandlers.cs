// The host that stands in for the Android phone platform to run the app on this machine:
// stand-in handlers, which give each element what the platform's handler would (a MauiContext,
// finished navigation, focus and scrolling, web pages loaded and scripts answered) and draw nothing.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;

namespace RALNEVEX.Host;

/// <summary>Handler of every VisualElement: pages, layouts, views, web views.</summary>
public sealed class StandInHandler : IViewHandler
{
    readonly HostSession session;

    public StandInHandler(HostSession session, IMauiContext context)
    {
        this.session = session;
        MauiContext = context;
    }

    public IMauiContext MauiContext { get; private set; }
    public IElement VirtualView { get; private set; }
    IView IViewHandler.VirtualView => VirtualView as IView;
    public object PlatformView { get; } = new object();
    public bool HasContainer { get; set; }
    public object ContainerView => null;

    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view)
    {
        VirtualView = view;
        LoadWebPage();
    }
    public void UpdateValue(string property)
    {
        if (property == nameof(IWebView.Source)) LoadWebPage();
    }
    public void DisconnectHandler() => VirtualView = null;
    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
    public void PlatformArrange(Rect frame) { }

    /// <summary>A web view loads its Source when connected and whenever Source changes.</summary>
    void LoadWebPage()
    {
        if (VirtualView is not WebView web) return;
        switch (web.Source)
        {
            case UrlWebViewSource url: session.Print("webview: " + url.Url); break;
            case HtmlWebViewSource html: session.Print("webview: (html, " + (html.Html?.Length ?? 0) + " chars)"); break;
        }
    }

    public void Invoke(string command, object args)
    {
        switch (command)
        {
            case nameof(IStackNavigation.RequestNavigation) when VirtualView is IStackNavigation nav && args is NavigationRequest request:
                nav.NavigationFinished(request.NavigationStack);
                break;
            case nameof(IWebView.EvaluateJavaScriptAsync) when args is EvaluateJavaScriptAsyncRequest js:
                session.Print("script: " + js.Script);
                js.SetResult(session.PageAnswerFor(js.Script));
                break;
            case nameof(IView.Focus) when args is FocusRequest focus:
                focus.SetResult(true);
                break;
            case nameof(IScrollView.RequestScrollTo) when VirtualView is IScrollView scroll:
                scroll.ScrollFinished();
                break;
        }
    }
}

/// <summary>Handler of the Window (not a view). With it the window's page can show dialogs.</summary>
public sealed class StandInWindowHandler : IElementHandler
{
    public StandInWindowHandler(IMauiContext context) => MauiContext = context;
    public IMauiContext MauiContext { get; private set; }
    public IElement VirtualView { get; private set; }
    public object PlatformView { get; } = new object();
    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object args) { }
    public void DisconnectHandler() => VirtualView = null;
}

/// <summary>The handlers' services: the host's own first (dialog answers), then the app's.</summary>
sealed class LayeredServiceProvider : IServiceProvider, IKeyedServiceProvider
{
    readonly IServiceProvider host, app;
    public LayeredServiceProvider(IServiceProvider host, IServiceProvider app) { this.host = host; this.app = app; }
    public object GetService(Type serviceType) => host.GetService(serviceType) ?? app.GetService(serviceType);
    public object GetKeyedService(Type serviceType, object serviceKey) =>
        (host as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey) ?? (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
    public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No keyed service {serviceType} / {serviceKey}");

    /// <summary>Dialogs are printed and answered: an alert with its accept button, a sheet or prompt with cancel.</summary>
    public static IServiceProvider Dialogs(HostSession session)
    {
        var services = new ServiceCollection();
        services.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (page, a) =>
        {
            session.Print($"alert: {a.Title}: {a.Message} [{a.Accept}]");
            return Task.FromResult(true);
        });
        services.AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayActionSheet", (page, a) =>
        {
            session.Print($"sheet: {a.Title} [{a.Cancel}]");
            return Task.FromResult(a.Cancel);
        });
        services.AddKeyedSingleton<Func<Page, PromptArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayPrompt", (page, a) =>
        {
            session.Print($"prompt: {a.Title}: {a.Message} [{a.Cancel}]");
            return Task.FromResult<string>(null);
        });
        return services.BuildServiceProvider();
    }
}
