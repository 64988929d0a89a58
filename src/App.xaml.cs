/*
 * Builds a generic host in the constructor that registers the offline-first services, the view
 * models as singletons and the main window as transient, with Serilog as the logging provider. The
 * static Serilog logger is set up before the host is built so that UseSerilog picks it up.
 * OnStartup registers the save-feedback behaviour, starts the host, resolves MainWindow from the
 * container and shows it. OnExit stops and disposes the host, then flushes the log.
 */
using System.Windows;
using SolleDex.Services;
using SolleDex.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace SolleDex
{
    public partial class App : Application
    {
        private IHost? _host;
        /// <summary>
        /// Null until the constructor has built the host, so callers must handle a null provider.
        /// </summary>
        public IServiceProvider? Services => _host?.Services;

        public App()
        {
            // Must run before Build: UseSerilog without arguments takes the static Log.Logger
            // assigned here.
            InitializeLogging();
            _host = Host.CreateDefaultBuilder()
                .ConfigureServices((context, services) =>
                {
                    // Services (Offline-first)
                    services.AddSingleton<OfflineDatabaseService>();
                    services.AddSingleton<NetworkStatusService>();
                    services.AddSingleton<SupabaseService>();
                    services.AddSingleton<SyncService>();
                    services.AddSingleton<AppUpdateService>();

                    // ViewModels (Singleton agar state persisten antar navigasi)
                    services.AddSingleton<LoginViewModel>();
                    services.AddSingleton<MainViewModel>();
                    services.AddSingleton<OperatorDashboardViewModel>();
                    services.AddSingleton<GuruDashboardViewModel>();
                    services.AddSingleton<KepalaDashboardViewModel>();
                    services.AddSingleton<WaliDashboardViewModel>();
                    services.AddSingleton<SiswaDashboardViewModel>();

                    // Main window
                    services.AddTransient<MainWindow>();
                })
                .UseSerilog()
                .Build();
        }

        private void InitializeLogging()
        {
            // With a daily rolling interval, Serilog inserts the date before the extension of
            // "app-.txt", giving one file per day, and keeps only the 31 newest files.
            var logPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "EldeZa", "logs", "app-.txt");

            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(logPath, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31)
                .WriteTo.Console()
                .CreateLogger();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Register save-feedback behaviour.
            Views.SaveFeedback.Register();

            // The host is started before MainWindow is resolved, so the window and its injected
            // singletons come from a running host. MainWindow is transient but is resolved only
            // once here.
            _host?.Start();
            var mainWindow = _host?.Services.GetRequiredService<MainWindow>();
            mainWindow?.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _host?.StopAsync();
            _host?.Dispose();
            // Called after the host is disposed so that log entries written during shutdown still
            // reach the file.
            Log.CloseAndFlush();
            base.OnExit(e);
        }
    }
}
