/*
 * Registers the desktop host's object graph with Microsoft.Extensions.DependencyInjection.
 * AddBraneto adds plain singletons, startables and message handlers, and AddPlatform exposes one
 * platform object under each platform interface it implements. Startables and handlers are
 * registered as their concrete type and again as IStartable or IMessageHandler, through a factory
 * that resolves the concrete registration. Enumerating either interface therefore yields the same
 * instances that resolving the concrete type does. Nothing is constructed here; the container
 * builds each instance on first request.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Braneto.Desktop.Features;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Phone;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Security;
using Braneto.Pty;

namespace Braneto.Desktop.Services;

// The one place every concrete type is registered.  Handlers depend on interfaces;
// the application depends on this.
internal static class Composition
{
    /// <summary>
    /// Adds every service, every startable and every message handler the desktop host
    /// resolves.  A startable or handler is bound through one singleton, so startup,
    /// shutdown and message delivery all address a single instance.
    /// </summary>
    public static IServiceCollection AddBraneto(this IServiceCollection services)
    {
        // Enumerations follow the order written here, so IEnumerable<IStartable> lists the six
        // AddStartable types before any handler that is also startable. The factory registrations
        // run only on first resolve: Vault opens in AppPaths.DataDirectory then, and ChangeStore
        // gets a cap of 96 × 1024 × 1024 = 100,663,296 bytes. ScheduleRunner receives
        // PseudoTerminal.Start as a delegate rather than a resolved service.
        return services
            .AddSingleton<ISettingsStore, SettingsStore>()
            .AddSingleton<WindowTheme>()
            .AddSingleton<Vault>(_ => Vault.Open(AppPaths.DataDirectory))
            .AddSingleton<WorkspaceStore>()
            .AddSingleton<SessionSnapshot>()
            .AddSingleton<HistoryStore>()
            .AddSingleton<EarlierOutput>()
            .AddSingleton<HistoryManager>()
            .AddSingleton<CommandHistory>()
            .AddSingleton<HistorySync>()
            .AddSingleton<IProcessRunner, ProcessRunner>()
            .AddSingleton<UpdateDownload>(_ => UpdateDownload.Create())
            .AddSingleton<LocalGit>()
            .AddSingleton<LocalGitRunner>()
            .AddSingleton<IGitHub, GitHub>()
            .AddSingleton<GitStatus>()
            .AddSingleton<Worktrees>()
            .AddSingleton<Sftp>()
            .AddSingleton<FileCopies>()
            .AddSingleton<FolderTree>()
            .AddSingleton<FileSearch>()
            .AddSingleton<DynamicSources>()
            .AddSingleton<ClaudePlan>()
            .AddSingleton<ChangeStore>(_ =>
                // Bounded by size rather than count.
                new ChangeStore(maxBytes: 96L * 1024 * 1024))
            .AddSingleton<ChangePreview>()
            .AddSingleton<PageChannel>()
            .AddSingleton<QuitGate>()
            .AddSingleton<Credentials>()
            .AddSingleton<TerminalSessions>()
            .AddSingleton<BackgroundHost>()
            .AddSingleton<TmuxClients>()
            .AddSingleton<PageBoot>()
            .AddSingleton<LastSnapshot>()
            .AddSingleton<PhoneStore>()
            .AddSingleton<PhoneLive>()
            .AddSingleton<ClipStore>()
            .AddSingleton<PhoneClips>()
            .AddSingleton<RemotePcStore>()
            .AddSingleton<ScheduleReports>()
            .AddSingleton<ScheduleRunner>(_ => new ScheduleRunner(PseudoTerminal.Start))
            .AddSingleton<PromptHistory>()
            .AddSingleton<RemotePcFiles>()
            .AddSingleton<PcFilesApi>()
            .AddSingleton<PcPromptsApi>()
            .AddStartable<ProfileCatalog>()
            .AddStartable<ActivityWatcher>()
            .AddStartable<HistoryWatch>()
            .AddStartable<AgentMonitor>()
            .AddStartable<RetiredAssistantKey>()
            .AddStartable<RetiredPhonePairings>()
            .AddSingleton<TestDriverOptions>(_ => TestDriverOptions.FromEnvironment())
            .AddHandler<TestDriver>()
            .AddHandler<WindowHandler>()
            .AddHandler<PageApi>()
            .AddHandler<TerminalHandler>()
            .AddHandler<SystemHandler>()
            .AddHandler<SettingsHandler>()
            .AddHandler<HistoryHandler>()
            .AddHandler<EarlierHandler>()
            .AddHandler<HistoryManageHandler>()
            .AddHandler<SecurityHandler>()
            .AddHandler<RemoteHandler>()
            .AddHandler<CodexModelsHandler>()
            .AddHandler<RepoSnippetsHandler>()
            .AddHandler<PlanRefreshHandler>()
            .AddHandler<ChangesHandler>()
            .AddHandler<PromptsHandler>()
            .AddHandler<CompactFeed>()
            .AddHandler<CompactFiles>()
            .AddHandler<GitHandler>()
            .AddHandler<GitHubHandler>()
            .AddHandler<WorktreeHandler>()
            .AddHandler<LayoutHandler>()
            .AddHandler<NotepadHandler>()
            .AddHandler<ScheduleHandler>()
            .AddHandler<TodoIssues>()
            .AddHandler<AgentRulesHandler>()
            .AddHandler<SshHandler>()
            .AddHandler<FilesHandler>()
            .AddHandler<PreviewWatchHandler>()
            .AddHandler<RecordingHandler>()
            .AddHandler<ActionHandler>()
            .AddHandler<SoundHandler>()
            .AddHandler<LogHandler>()
            .AddHandler<SyncHandler>()
            .AddHandler<UpdateHandler>()
            .AddHandler<PhoneHandler>()
            .AddHandler<ClipboardHandler>()
            .AddHandler<RemotePcsHandler>()
            .AddSingleton<PageHost>();
    }

    /// <summary>
    /// The one platform object, as each platform interface it implements.
    /// </summary>
    public static IServiceCollection AddPlatform(this IServiceCollection services, object platform)
    {
        // Only the interfaces the object actually implements are registered. If a platform lacks
        // one, say ISystemTheme, any service that requires it throws when it is resolved, not
        // here.
        foreach (var face in new[] { typeof(IPageSink), typeof(IAppWindow), typeof(IFileDialogs), typeof(IDesktopShell),
                     typeof(INotifier), typeof(ISystemProcesses), typeof(ISignInStart), typeof(ISystemTheme) })
        {
            // The check uses the object's runtime type, since the parameter is declared as object.
            // Because the object is registered as an instance, the container will not dispose it.
            if (face.IsInstanceOfType(platform))
                services.AddSingleton(face, platform);
        }
        // The same collection is returned, so this call can sit in a registration chain.
        return services;
    }

    /// <summary>
    /// Pairs a concrete singleton with an IStartable alias that resolves to that singleton.
    /// </summary>
    private static IServiceCollection AddStartable<T>(this IServiceCollection services)
        where T : class, IStartable
    {
        // Registering AddSingleton<IStartable, T>() instead would build a second, separate T. The
        // started instance would then differ from the one other services receive.
        return services
            .AddSingleton<T>()
            .AddSingleton<IStartable>(provider => provider.GetRequiredService<T>());
    }

    /// <summary>
    /// Registers a handler so message delivery, concrete-type injection and, where it applies,
    /// startup all share one instance.
    /// </summary>
    private static IServiceCollection AddHandler<T>(this IServiceCollection services)
        where T : class, IMessageHandler
    {
        // The IMessageHandler entry resolves T rather than constructing it, for the same
        // single-instance reason as AddStartable.
        services
            .AddSingleton<T>()
            .AddSingleton<IMessageHandler>(provider => provider.GetRequiredService<T>());
        // The same instance, so startup and shutdown address the one that receives
        // messages, not a second of the same type.
        if (typeof(IStartable).IsAssignableFrom(typeof(T)))
        {
            // The check is made at registration time on the type alone. The cast cannot fail,
            // because T was just shown to implement IStartable.
            services.AddSingleton<IStartable>(provider =>
                (IStartable)provider.GetRequiredService<T>());
        }
        // A handler that is not startable ends up with exactly two registrations; a startable
        // handler ends up with three.
        return services;
    }
}
