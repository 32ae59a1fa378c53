/*
 * Starts the WPF application and defines the value converters and the marker type its views use.
 * OnStartup loads the settings first, because every later step reads them. It then builds the
 * update service (FakeUpdateService when SQLDEBUGGER_FAKE_UPDATE is "1"), the update banner, the
 * scheduler that calls the banner's check, and the licence manager and view model. It shows the
 * main window and then starts the update checks. A start report and a delayed licence refresh run
 * without being awaited. The settings dialog later receives the shared static view models.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using SqlDebugger.App.Licensing;
using SqlDebugger.App.Models;
using SqlDebugger.App.Services;
using SqlDebugger.App.ViewModels;
using SqlDebugger.App.Views;
using InfoBarSeverity = Wpf.Ui.Controls.InfoBarSeverity;

namespace SqlDebugger.App
{
    public partial class App : Application
    {
        /// <summary>True when the trial was started by this start.</summary>
        public static bool FirstRun { get; private set; }

        /// <summary>The application's settings.</summary>
        public static AppSettings Settings { get; private set; } = new AppSettings();
        /// <summary>
        /// Copied from Settings once at startup, so later edits to Settings.UseBetaChannel leave it
        /// unchanged; it is passed to every settings dialog opened.
        /// </summary>
        private static bool _betaChannelAtStart;

        /// <summary>The view model of the licence.</summary>
        public static LicenseViewModel License { get; private set; } = null;

        /// <summary>The view model of the update banner.</summary>
        public static UpdateBannerViewModel Update { get; private set; } = null;

        /// <summary>The scheduler of the background update checks.</summary>
        public static UpdateScheduler Scheduler { get; private set; } = null;

        /// <inheritdoc />
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Marking the exception handled keeps the application running after the message box
            // instead of letting the dispatcher terminate it.
            DispatcherUnhandledException += (_, args) =>
            {
                MessageBox.Show(args.Exception.Message, "RalteVia T-SQL Debugger", MessageBoxButton.OK, MessageBoxImage.Error);
                args.Handled = true;
            };
            // The ReportStart and StartLicenseAsync tasks are never awaited, so their failures
            // would surface here; they are marked observed and ignored.
            TaskScheduler.UnobservedTaskException += (_, args) => args.SetObserved();

            Settings = SettingsStore.Load();
            _betaChannelAtStart = Settings.UseBetaChannel;

            // The update service reads the feed URL and channel only now, so a channel changed in
            // settings does not affect this session's service.
            IUpdateService updateService = Environment.GetEnvironmentVariable("SQLDEBUGGER_FAKE_UPDATE") == "1"
                ? new FakeUpdateService()
                : new VelopackUpdateService(Settings.UpdateFeedUrl, Settings.UseBetaChannel);
            Update = new UpdateBannerViewModel(updateService, Settings);
            Scheduler = new UpdateScheduler(Settings, Update.CheckAsync);

            var manager = new global::SqlDebugger.App.Licensing.LicenseManager(
                new global::SqlDebugger.App.Licensing.LicenseStore(global::System.IO.Path.Combine(global::SqlDebugger.App.Services.SettingsStore.Folder, "license.json")),
                new global::SqlDebugger.App.Licensing.LicenseClient(Settings.LicenseServiceUrl, null),
                global::SqlDebugger.App.Services.AppVersion.Current,
                null);
            // EnsureTrial's result, whether the trial began on this start, is stored before
            // RegisterStart records the start.
            FirstRun = manager.EnsureTrial();
            manager.RegisterStart();
            // The lambda reads MainWindow when invoked, not now, so the dialog gets the window
            // assigned further down as its owner.
            License = new global::SqlDebugger.App.ViewModels.LicenseViewModel(manager, () => OpenSettings(MainWindow));

            if (!SettingsStore.IsOverridden)
            {
                // Skipped entirely when the settings store is overridden, so no install id is
                // created or saved in that case.
                ReportStart(manager.State.LicenseKey);
            }

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
            Scheduler.Start();
            // Runs after the window is shown; the licence refresh waits inside StartLicenseAsync,
            // and OnStartup returns without waiting for it.
            _ = StartLicenseAsync();
        }

        /// <summary>Opens the settings dialog.</summary>
        public static void OpenSettings(Window owner)
        {
            SettingsDialog.Show(owner, new SettingsViewModel(Settings, License, Update, _betaChannelAtStart));
        }

        private static void ReportStart(string licenseKey)
        {
            // The install id is created once and saved right away, so each later start reports the
            // same id.
            if (Settings.InstallId == Guid.Empty)
            {
                Settings.InstallId = Guid.NewGuid();
                SettingsStore.Save(Settings);
            }

            // The report and its UTC timestamp are built on the calling thread, and the service
            // URL is copied into a local, so the background task uses these values as they are
            // now.
            var report = AppStartReport.ForThisComputer(AppVersion.Current, Settings.InstallId, licenseKey, DateTime.UtcNow);
            string serviceUrl = Settings.LicenseServiceUrl;
            _ = Task.Run(async () =>
            {
                using var reporter = new AppStartReporter(serviceUrl, null, null);
                await reporter.ReportAsync(report, default(CancellationToken)).ConfigureAwait(false);
            });
        }

        private static async Task StartLicenseAsync()
        {
            // Delays the first licence refresh by 1.5 seconds after startup.
            await Task.Delay(1500);
            await License.RefreshAsync();
        }

        /// <inheritdoc />
        protected override void OnExit(ExitEventArgs e)
        {
            // Null-conditional because OnExit can run when OnStartup failed before the scheduler
            // was assigned.
            Scheduler?.Stop();
            base.OnExit(e);
        }
    }
}
namespace SqlDebugger.App
{
    /// <summary>
    /// Only a boxed true gives Collapsed; false, null or any non-bool value gives Visible.
    /// </summary>
    public sealed class InverseBoolToVisibilityConverter : IValueConverter
    {
        /// <inheritdoc/>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool flag && flag ? Visibility.Collapsed : Visibility.Visible;

        /// <inheritdoc/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public sealed class NullableBoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Defaults to true; with Expected false, a false value is Visible, while true, null or a
        /// non-bool is Collapsed.
        /// </summary>
        public bool Expected { get; set; } = true;

        /// <inheritdoc/>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool flag && flag == Expected ? Visibility.Visible : Visibility.Collapsed;

        /// <inheritdoc/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
namespace SqlDebugger.App
{
    /// <summary>
    /// Only null and the zero-length string collapse; a string of spaces still gives Visible.
    /// </summary>
    public sealed class NullToVisibilityConverter : IValueConverter
    {
        /// <inheritdoc/>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value == null || value is string { Length: 0 } ? Visibility.Collapsed : Visibility.Visible;

        /// <inheritdoc/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public sealed class SeverityToBrushConverter : IValueConverter
    {
        private static readonly Brush Info = Freeze("#DCEBFA");
        private static readonly Brush Success = Freeze("#DFF3DC");
        private static readonly Brush Warning = Freeze("#FFF1B8");
        private static readonly Brush Error = Freeze("#FDE0E0");
        /// <summary>
        /// Frozen brushes are read-only and can be shared across threads, which these static
        /// instances need.
        /// </summary>
        private static Brush Freeze(string hex)
        {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            brush.Freeze();
            return brush;
        }

        /// <inheritdoc/>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is InfoBarSeverity severity)
            {
                switch (severity)
                {
                    case InfoBarSeverity.Success:
                        return Success;
                    case InfoBarSeverity.Warning:
                        return Warning;
                    case InfoBarSeverity.Error:
                        return Error;
                }
            }
            // Informational, any other severity and any non-severity value all fall through to the
            // Info brush.
            return Info;
        }

        /// <inheritdoc/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
namespace SqlDebugger.App
{
    /// <summary>
    /// Holds a line number with flags for whether that line is in error or running.
    /// </summary>
    public sealed class ExecutionMarker
    {
        public int Line { get; set; }

        public bool Error { get; set; }

        public bool Running { get; set; }
    }
}
