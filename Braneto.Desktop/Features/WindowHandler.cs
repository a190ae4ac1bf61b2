/*
 * Turns the page's messages into calls on the window, the notifier, the file dialogs and the
 * desktop shell, and posts any replies back through the same page channel. Requests that need a
 * reply, such as a page capture or a folder pick, are awaited and answered with the request's own
 * id, so the page can match the reply to its question. A notification click, hooked up in the
 * constructor, goes the other way: it raises the window and tells the page which terminal to
 * focus. Links and local pages are opened only after the checks in their handlers pass.
 */
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>The main page's small talk with the window, the notifier, the dialogs, and the links.</summary>
internal sealed class WindowHandler : IMessageHandler
{
    private const string FolderPickerTitle = "Choose the folder new terminals start in";

    private readonly PageChannel _page;
    private readonly IAppWindow _window;
    private readonly IFileDialogs _dialogs;
    private readonly IDesktopShell _desktop;
    private readonly INotifier _notifier;
    private readonly PageApi _api;
    private readonly TmuxClients _tmux;
    private readonly QuitGate _quit;

    public WindowHandler(
        PageChannel page, IAppWindow window, IFileDialogs dialogs, IDesktopShell desktop,
        INotifier notifier, PageApi api, TmuxClients tmux, QuitGate quit)
    {
        _page = page;
        _window = window;
        _dialogs = dialogs;
        _desktop = desktop;
        _notifier = notifier;
        _api = api;
        _tmux = tmux;
        _quit = quit;

        // A click on a terminal's notification hands its id back to that terminal's client.
        notifier.Clicked += terminal =>
        {
            window.BringToFront();
            page.Post(new FocusTerminal(terminal));
        };
    }

    public void Register(MessageRouter router)
    {
        router.On<Window>(_window.Act);
        router.On<Ready>(_ => Ready());
        // The capture is awaited inside the handler, and the reply carries the same RequestId the
        // page sent.
        router.On<WindowCapture>(async m => _page.Post(new WindowCaptured(m.RequestId, await _window.CapturePageAsync())));
        router.On<DragPicture>(_window.ShowDragPicture);
        // While the page is asking whether to quit, the window comes forward so the question is seen.
        router.On<QuitAnswer>(m =>
        {
            if (m.Answer == "asking")
            {
                _window.BringToFront();
            }

            // Every answer reaches the quit gate, including "asking", once the window has come
            // forward.
            _quit.Answer(m.Answer);
        });
        // Page errors are only written to standard error; nothing is sent back to the page.
        router.On<PageError>(m => Console.Error.WriteLine($"braneto page: {m.Message} ({m.Where})"));

        router.On<Notify>(m => _notifier.Notify(m.Id, m.Title ?? "Braneto", m.Body ?? ""));
        router.On<NotifyWithdraw>(m => _notifier.Withdraw(m.Id));

        router.On<Badge>(m => _window.ShowBadge(m.Count));

        // Only http(s): a stored link must not be able to start programs or read local files.
        router.On<OpenUrl>(m =>
        {
            if (Uri.TryCreate(m.Url, UriKind.Absolute, out Uri? uri)
                && ((ReadOnlySpan<string>)WebSchemes).Contains(uri.Scheme))
            {
                _desktop.OpenUrl(uri);
            }
        });
        router.On<OpenPath>(m => _desktop.ShowPath(m.Path));
        router.On<OpenPage>(m =>
        {
            // The extension check ignores case, so "Report.HTML" passes, but the file must also
            // exist when the message arrives.
            if (m.Path is { } path
                && ((ReadOnlySpan<string>)WebPages).Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)
                && File.Exists(path))
            {
                _desktop.OpenFile(path);
            }
        });
        router.On<DataDirOpen>(_ => _desktop.OpenFolder(AppPaths.DataDirectory));

        // The dialog is parented to the window that asked.
        router.On<PickFolder>(m => PickFolderAsync(m.RequestId, m.Initial, m.Window));
    }

    private void Ready()
    {
        // The tmux clients are stopped before the window and the page API hear that the page is
        // ready.
        _tmux.StopAll();
        StartupLog.Mark("page says ready");
        _window.PageReady();
        _api.PageReady();
    }

    private async Task PickFolderAsync(string requestId, string? initial, string? window)
    {
        string? picked = await _dialogs.PickFolderAsync(
            FolderPickerTitle, AppPaths.ResolveWorkingDirectory(initial), window)
            .ConfigureAwait(false);
        // A null result is posted unchanged, so the page gets an answer for its request id even
        // when no folder was picked.
        _page.Post(new FolderPicked(requestId, picked));
    }

    private static readonly string[] WebSchemes = [Uri.UriSchemeHttp, Uri.UriSchemeHttps];
    private static readonly string[] WebPages = [".html", ".htm"];
}
