/*
 * A view model for a connection form. The constructor copies a ConnectionInfo into editable
 * fields, and ToInfo turns those fields back into a ConnectionInfo. Picking a saved connection
 * fills the form, while user edits to server, authentication, user name or database clear that
 * pick; _applyingSaved tells the two apart. Two async commands open a SqlConnection: one reports
 * the server's version, edition and current database, and the other fills Databases. Both commands
 * set IsBusy, which disables them while they run, and they report back through TestResult and
 * TestSucceeded.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.SqlClient;
using SqlDebugger.App.Models;

namespace SqlDebugger.App.ViewModels;

public partial class ConnectionViewModel : ObservableObject
{
    /// <summary>
    /// Lookups by Mode elsewhere use First, which throws if a mode has no entry here.
    /// </summary>
    public static readonly IReadOnlyList<AuthenticationOption> AuthenticationModes =
    [
        new(AuthenticationMode.Windows, "Windows authentication"),
        new(AuthenticationMode.SqlServer, "SQL Server authentication"),
        new(AuthenticationMode.EntraInteractive, "Microsoft Entra ID - interactive (MFA)"),
        new(AuthenticationMode.EntraPassword, "Microsoft Entra ID - password"),
        new(AuthenticationMode.EntraIntegrated, "Microsoft Entra ID - integrated"),
        new(AuthenticationMode.EntraDefault, "Microsoft Entra ID - default credential"),
    ];

    public ConnectionViewModel(ConnectionInfo info, IEnumerable<string> recentServers,
        IEnumerable<SavedConnection> savedConnections, Action<SavedConnection> forget)
    {
        RecentServers = new ObservableCollection<string>(recentServers);
        SavedConnections = new ObservableCollection<SavedConnection>(savedConnections);
        _forget = forget;

        // Writing the backing fields instead of the properties means no change notifications or
        // On...Changed handlers run during construction.
        _server = info.Server;
        // Throws InvalidOperationException if info.Authentication has no entry in
        // AuthenticationModes.
        _authentication = AuthenticationModes.First(a => a.Mode == info.Authentication);
        _userName = info.UserName;
        _password = info.Password ?? "";
        _savePassword = info.SavePassword;
        _database = info.Database;
        _encrypt = info.Encrypt;
        _trustServerCertificate = info.TrustServerCertificate;
        _connectTimeout = info.ConnectTimeout;

        // Seeds the list with the configured name so the selected database has a matching entry
        // before any list is loaded.
        if (!string.IsNullOrEmpty(info.Database))
            Databases.Add(info.Database);

        // Setting the field directly skips OnSelectedSavedChanged, so the matching profile is only
        // shown as selected and does not refill the form.
        if (info.IsConfigured)
            _selectedSaved = SavedConnections.FirstOrDefault(c => c.Matches(info));
    }

    public ObservableCollection<string> RecentServers { get; }

    // Connections the user saved by name; picking one fills the form in below.
    public ObservableCollection<SavedConnection> SavedConnections { get; }

    /// <summary>
    /// The generator does not notify this property; RemoveSaved raises its change by hand.
    /// </summary>
    public bool HasSavedConnections => SavedConnections.Count > 0;

    /// <summary>
    /// The caller's callback, run after a saved connection is removed from the list.
    /// </summary>
    private readonly Action<SavedConnection> _forget;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedSaved))]
    [NotifyCanExecuteChangedFor(nameof(RemoveSavedCommand))]
    private SavedConnection? _selectedSaved;

    // A profile filling the form, or the database list being reloaded, must not be mistaken for
    // the user editing it.
    private bool _applyingSaved;

    public bool HasSelectedSaved => SelectedSaved != null;

    /// <summary>
    /// Runs from the change handlers of Server, Authentication, UserName and Database. Setting
    /// SelectedSaved to null reaches OnSelectedSavedChanged, which returns at once for null, so the
    /// edited values stay.
    /// </summary>
    private void DeselectSavedIfEdited()
    {
        if (!_applyingSaved && SelectedSaved != null)
            SelectedSaved = null;
    }

    /// <summary>
    /// Removes the item from the list, calls the callback, then clears the selection, which also
    /// disables this command through HasSelectedSaved.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedSaved))]
    private void RemoveSaved()
    {
        if (SelectedSaved is not { } saved) return;
        SavedConnections.Remove(saved);
        _forget(saved);
        SelectedSaved = null;
        OnPropertyChanged(nameof(HasSavedConnections));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTest), nameof(CanConnect))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(LoadDatabasesCommand))]
    private string _server;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUserName), nameof(ShowPassword))]
    [NotifyPropertyChangedFor(nameof(CanTest), nameof(CanConnect))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(LoadDatabasesCommand))]
    private AuthenticationOption _authentication;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTest), nameof(CanConnect))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(LoadDatabasesCommand))]
    private string _userName;

    [ObservableProperty] private string _password;
    [ObservableProperty] private bool _savePassword;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    private string _database;
    [ObservableProperty] private bool _encrypt;
    [ObservableProperty] private bool _trustServerCertificate;
    [ObservableProperty] private int _connectTimeout;

    [ObservableProperty] private string? _testResult;
    [ObservableProperty] private bool? _testSucceeded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTest), nameof(CanConnect))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(LoadDatabasesCommand))]
    private bool _isBusy;

    public ObservableCollection<string> Databases { get; } = [];

    /// <summary>
    /// The user name applies to SQL Server, Entra interactive and Entra password; the password
    /// applies only to SQL Server and Entra password.
    /// </summary>
    public bool ShowUserName => Authentication.Mode is AuthenticationMode.SqlServer
        or AuthenticationMode.EntraInteractive or AuthenticationMode.EntraPassword;

    public bool ShowPassword => Authentication.Mode is AuthenticationMode.SqlServer or AuthenticationMode.EntraPassword;

    /// <summary>
    /// For example, Windows authentication with server "db1" and a blank user name gives true,
    /// because the user name field is hidden.
    /// </summary>
    public bool CanTest => !IsBusy && !string.IsNullOrWhiteSpace(Server) && (!ShowUserName || !string.IsNullOrWhiteSpace(UserName));

    /// <summary>
    /// Uses the same condition as CanTest.
    /// </summary>
    public bool CanConnect => CanTest;

    /// <summary>
    /// Trims the text fields, drops the password when its field is hidden, and keeps SavePassword
    /// only where a password applies. A timeout of zero or less becomes 15, so -1 gives 15.
    /// </summary>
    public ConnectionInfo ToInfo() => new()
    {
        Server = Server.Trim(),
        Authentication = Authentication.Mode,
        UserName = UserName.Trim(),
        Password = ShowPassword ? Password : null,
        SavePassword = SavePassword && ShowPassword,
        Database = Database.Trim(),
        Encrypt = Encrypt,
        TrustServerCertificate = TrustServerCertificate,
        ConnectTimeout = ConnectTimeout <= 0 ? 15 : ConnectTimeout,
    };

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task TestConnectionAsync()
    {
        // While IsBusy is true, CanTest is false and both commands stay disabled until the finally
        // block.
        IsBusy = true;
        TestSucceeded = null;
        TestResult = "Connecting…";
        try
        {
            var info = ToInfo();
            await using var conn = new SqlConnection(info.BuildConnectionString());
            await conn.OpenAsync();
            // Returns one row with the product version, edition and current database name.
            await using var cmd = new SqlCommand("SELECT CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')), CONVERT(nvarchar(128), SERVERPROPERTY('Edition')), DB_NAME()", conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            await reader.ReadAsync();
            TestSucceeded = true;
            TestResult = $"Connected to SQL Server {reader.GetString(0)} ({reader.GetString(1)}), database {reader.GetString(2)}.";
        }
        catch (Exception ex)
        {
            // Any failure, from building the connection string to reading the row, shows the
            // exception message as the result.
            TestSucceeded = false;
            TestResult = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task LoadDatabasesAsync()
    {
        IsBusy = true;
        try
        {
            var info = ToInfo();
            // Connects without the database, so the list can load even when the typed database is
            // missing or not accessible.
            await using var conn = new SqlConnection(info.BuildConnectionString(includeDatabase: false));
            await conn.OpenAsync();
            // Lists online databases only (state 0). User databases come first and system
            // databases with id 4 or lower come last, each group sorted by name.
            await using var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE state = 0 ORDER BY CASE WHEN database_id <= 4 THEN 1 ELSE 0 END, name", conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            // Keeps the typed database, because clearing the list may reset the bound selection;
            // the flag stops that reset from deselecting the saved profile.
            var current = Database;
            _applyingSaved = true;
            Databases.Clear();
            _applyingSaved = false;
            while (await reader.ReadAsync())
                Databases.Add(reader.GetString(0));

            // Puts the typed name back at the top when the server does not list it.
            if (!string.IsNullOrEmpty(current) && !Databases.Contains(current))
                Databases.Insert(0, current);
            // Restores the value with the flag set, so the restore is not taken as a user edit.
            _applyingSaved = true;
            Database = current;
            _applyingSaved = false;

            TestSucceeded = true;
            TestResult = $"{Databases.Count} database(s) loaded.";
        }
        catch (Exception ex)
        {
            TestSucceeded = false;
            TestResult = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// A null value, from deselecting or removing, leaves the fields as they are. The flag covers
    /// every assignment, and finally clears it even if First throws.
    /// </summary>
    partial void OnSelectedSavedChanged(SavedConnection? value)
    {
        if (value == null) return;
        var info = value.ToInfo();
        _applyingSaved = true;
        try
        {
            Server = info.Server;
            Authentication = AuthenticationModes.First(a => a.Mode == info.Authentication);
            UserName = info.UserName;
            Password = info.Password ?? "";
            SavePassword = info.SavePassword;
            // An empty saved database leaves the current Database unchanged.
            if (!string.IsNullOrEmpty(info.Database))
            {
                if (!Databases.Contains(info.Database)) Databases.Insert(0, info.Database);
                Database = info.Database;
            }
            Encrypt = info.Encrypt;
            TrustServerCertificate = info.TrustServerCertificate;
            ConnectTimeout = info.ConnectTimeout;
        }
        finally
        {
            _applyingSaved = false;
        }
        // Clears the earlier test outcome, since it applied to different settings.
        TestSucceeded = null;
        TestResult = null;
    }

    /// <summary>
    /// Only these four fields clear the selection; password, encryption and timeout edits keep it.
    /// </summary>
    partial void OnServerChanged(string value) => DeselectSavedIfEdited();
    partial void OnAuthenticationChanged(AuthenticationOption value) => DeselectSavedIfEdited();
    partial void OnUserNameChanged(string value) => DeselectSavedIfEdited();
    partial void OnDatabaseChanged(string value) => DeselectSavedIfEdited();
}
