namespace SqlDebugger.App
{
    public partial class App : global::System.Windows.Application
    {
        /// <summary>Свойство <c>FirstRun</c>: true, если пробный период был запущен при этом старте.</summary>
        public static bool FirstRun { get; private set; }

        /// <summary>Свойство <c>Settings</c>: настройки приложения.</summary>
        public static global::SqlDebugger.App.Models.AppSettings Settings { get; private set; } = new global::SqlDebugger.App.Models.AppSettings();
        private static bool _betaChannelAtStart;

        /// <summary>Свойство <c>License</c>: модель представления лицензии.</summary>
        public static global::SqlDebugger.App.ViewModels.LicenseViewModel License { get; private set; } = null;

        /// <summary>Свойство <c>Update</c>: модель полосы обновления.</summary>
        public static global::SqlDebugger.App.ViewModels.UpdateBannerViewModel Update { get; private set; } = null;

        /// <summary>Свойство <c>Scheduler</c>: планировщик проверки обновлений.</summary>
        public static global::SqlDebugger.App.Services.UpdateScheduler Scheduler { get; private set; } = null;

        /// <inheritdoc />
        protected override void OnStartup(global::System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);
            // Any exception on the UI thread is shown as a message and marked handled, so the
            // application keeps running instead of closing.
            DispatcherUnhandledException += (_, args) =>
            {
                global::System.Windows.MessageBox.Show(args.Exception.Message, "RalteVia T-SQL Debugger", global::System.Windows.MessageBoxButton.OK, global::System.Windows.MessageBoxImage.Error);
                args.Handled = true;
            };
            // Faulted fire-and-forget tasks are marked observed so their exceptions are dropped
            // silently.
            global::System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) => args.SetObserved();

            Settings = global::SqlDebugger.App.Services.SettingsStore.Load();
            // The beta channel is captured once because the update service is built with the
            // start-up value; the settings dialog receives this copy so it can compare against
            // later edits.
            _betaChannelAtStart = Settings.UseBetaChannel;

            // Setting SQLDEBUGGER_FAKE_UPDATE to exactly "1" swaps in the fake service; any other
            // value, or none, uses Velopack with the feed and channel read from settings just
            // above.
            global::SqlDebugger.App.Services.IUpdateService updateService = global::System.Environment.GetEnvironmentVariable("SQLDEBUGGER_FAKE_UPDATE") == "1"
                ? new global::SqlDebugger.App.Services.FakeUpdateService()
                : new global::SqlDebugger.App.Services.VelopackUpdateService(Settings.UpdateFeedUrl, Settings.UseBetaChannel);
            Update = new global::SqlDebugger.App.ViewModels.UpdateBannerViewModel(updateService, Settings);
            Scheduler = new global::SqlDebugger.App.Services.UpdateScheduler(Settings, new global::System.Func<bool, global::System.Threading.Tasks.Task>(Update.CheckAsync));

            var manager = new global::SqlDebugger.App.Licensing.LicenseManager(
                new global::SqlDebugger.App.Licensing.LicenseStore(global::System.IO.Path.Combine(global::SqlDebugger.App.Services.SettingsStore.Folder, "license.json")),
                new global::SqlDebugger.App.Licensing.LicenseClient(Settings.LicenseServiceUrl, null),
                global::SqlDebugger.App.Services.AppVersion.Current,
                null);
            // The trial must be ensured before the start is registered and before State.LicenseKey
            // is read for the report below.
            FirstRun = manager.EnsureTrial();
            manager.RegisterStart();
            // The callback reads MainWindow when invoked, which is only set further down, so the
            // settings dialog can be owned by the window once it exists.
            License = new global::SqlDebugger.App.ViewModels.LicenseViewModel(manager, () => OpenSettings(MainWindow));

            // Start reports are sent only when the settings store is not overridden.
            if (!global::SqlDebugger.App.Services.SettingsStore.IsOverridden)
            {
                ReportStart(manager.State.LicenseKey);
            }

            var window = new global::SqlDebugger.App.MainWindow();
            MainWindow = window;
            window.Show();
            // The scheduler starts only after the window is shown.
            Scheduler.Start();
            _ = StartLicenseAsync();
        }

        /// <summary>Открывает окно настроек.</summary>
        public static void OpenSettings(global::System.Windows.Window owner)
        {
            global::SqlDebugger.App.Views.SettingsDialog.Show(owner, new global::SqlDebugger.App.ViewModels.SettingsViewModel(Settings, License, Update, _betaChannelAtStart));
        }

        private static void ReportStart(string licenseKey)
        {
            // An empty InstallId means none has been assigned yet; a new one is generated and
            // saved at once so later starts report the same id.
            if (Settings.InstallId == global::System.Guid.Empty)
            {
                Settings.InstallId = global::System.Guid.NewGuid();
                global::SqlDebugger.App.Services.SettingsStore.Save(Settings);
            }

            var report = global::SqlDebugger.App.Licensing.AppStartReport.ForThisComputer(global::SqlDebugger.App.Services.AppVersion.Current, Settings.InstallId, licenseKey, global::System.DateTime.UtcNow);
            // The URL is copied to a local before the task starts, so the report uses the value
            // current at this point.
            string serviceUrl = Settings.LicenseServiceUrl;
            // The report runs on a pool thread without being awaited, so a slow or failing service
            // never delays the window; its exceptions go to the unobserved-task handler.
            _ = global::System.Threading.Tasks.Task.Run(async () =>
            {
                using var reporter = new global::SqlDebugger.App.Licensing.AppStartReporter(serviceUrl, null, null);
                await reporter.ReportAsync(report, default(global::System.Threading.CancellationToken)).ConfigureAwait(false);
            });
        }

        private static async global::System.Threading.Tasks.Task StartLicenseAsync()
        {
            // The licence refresh waits 1.5 seconds after start-up so it happens after the window
            // has appeared.
            await global::System.Threading.Tasks.Task.Delay(1500);
            await License.RefreshAsync();
        }

        /// <inheritdoc />
        protected override void OnExit(global::System.Windows.ExitEventArgs e)
        {
            // Scheduler may still be null if start-up failed before it was created.
            Scheduler?.Stop();
            base.OnExit(e);
        }
    }
}
namespace SqlDebugger.App
{
    /// <summary>
    /// True gives Collapsed; false, null or any non-bool value gives Visible.
    /// </summary>
    public sealed class InverseBoolToVisibilityConverter : global::System.Windows.Data.IValueConverter
    {
        /// <inheritdoc/>
        public object Convert(object value, global::System.Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
            => value is bool flag && flag ? global::System.Windows.Visibility.Collapsed : global::System.Windows.Visibility.Visible;

        /// <inheritdoc/>
        public object ConvertBack(object value, global::System.Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
            => throw new global::System.NotSupportedException();
    }

    public sealed class NullableBoolToVisibilityConverter : global::System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Visible only when the value is a bool equal to Expected; null or any other type gives
        /// Collapsed.
        /// </summary>
        public bool Expected { get; set; } = true;

        /// <inheritdoc/>
        public object Convert(object value, global::System.Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
            => value is bool flag && flag == Expected ? global::System.Windows.Visibility.Visible : global::System.Windows.Visibility.Collapsed;

        /// <inheritdoc/>
        public object ConvertBack(object value, global::System.Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
            => throw new global::System.NotSupportedException();
    }
}
namespace SqlDebugger.App
{
    /// <summary>
    /// Null and the empty string both collapse; any other value, including whitespace text, is
    /// visible.
    /// </summary>
    public sealed class NullToVisibilityConverter : global::System.Windows.Data.IValueConverter
    {
        /// <inheritdoc/>
        public object Convert(object value, global::System.Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
            => value == null || value is string { Length: 0 } ? global::System.Windows.Visibility.Collapsed : global::System.Windows.Visibility.Visible;

        /// <inheritdoc/>
        public object ConvertBack(object value, global::System.Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
            => throw new global::System.NotSupportedException();
    }

    public sealed class SeverityToBrushConverter : global::System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Brushes are frozen so the shared static instances can be used from any thread and need
        /// no change tracking.
        /// </summary>
        private static readonly global::System.Windows.Media.Brush Info = Freeze("#DCEBFA");
        private static readonly global::System.Windows.Media.Brush Success = Freeze("#DFF3DC");
        private static readonly global::System.Windows.Media.Brush Warning = Freeze("#FFF1B8");
        private static readonly global::System.Windows.Media.Brush Error = Freeze("#FDE0E0");
        private static global::System.Windows.Media.Brush Freeze(string hex)
        {
            var brush = (global::System.Windows.Media.SolidColorBrush)new global::System.Windows.Media.BrushConverter().ConvertFromString(hex);
            brush.Freeze();
            return brush;
        }

        /// <inheritdoc/>
        public object Convert(object value, global::System.Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
        {
            if (value is global::Wpf.Ui.Controls.InfoBarSeverity severity)
            {
                switch (severity)
                {
                    case global::Wpf.Ui.Controls.InfoBarSeverity.Success:
                        return Success;
                    case global::Wpf.Ui.Controls.InfoBarSeverity.Warning:
                        return Warning;
                    case global::Wpf.Ui.Controls.InfoBarSeverity.Error:
                        return Error;
                }
            }
            // Informational severity, unknown severities and non-severity values all fall back to
            // the info brush.
            return Info;
        }

        /// <inheritdoc/>
        public object ConvertBack(object value, global::System.Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
            => throw new global::System.NotSupportedException();
    }
}
namespace SqlDebugger.App
{
    public sealed class ExecutionMarker
    {
        public int Line { get; set; }

        public bool Error { get; set; }

        public bool Running { get; set; }
    }
}
