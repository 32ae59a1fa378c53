using SqlDebugger.App.Models;
using SqlDebugger.App.Services;
using Xunit;

namespace SqlDebugger.App.Tests;

// SettingsStore (and CredentialProtector's key) in a folder of each test's own, through the
// override a portable or test run uses. The override is an environment variable of the process,
// so every test that needs it is in this class, which xunit runs one test at a time.
public sealed class SettingsStoreTests : IDisposable
{
    /// <summary>
    /// It may not exist at Dispose if a test wrote nothing, hence the Exists check.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "sqldebugger-settings-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Set before each test and cleared in Dispose, so no test sees another's folder.
    /// </summary>
    public SettingsStoreTests() => Environment.SetEnvironmentVariable(SettingsStore.OverrideVariable, _folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(SettingsStore.OverrideVariable, null);
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// SavePassword is on unless a test turns it off.
    /// </summary>
    static ConnectionInfo Sql(string server, string database = "Sales", string password = "Pa$$w0rd-Secret", bool save = true) => new()
    {
        Server = server, Database = database, Authentication = AuthenticationMode.SqlServer,
        UserName = "dev", Password = password, SavePassword = save,
    };

    [Fact]
    public void ARememberedConnectionComesBackAfterARestartWithItsPasswordThatTheFileDoesNotShow()
    {
        Assert.True(SettingsStore.IsOverridden);
        Assert.Equal(Path.GetFullPath(_folder), SettingsStore.SettingsFolder);
        // The licence file's folder does not move with it.
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalteVia", "SqlDebugger"), SettingsStore.Folder);

        SettingsStore.Remember(new AppSettings(), Sql("db1"));

        var file = File.ReadAllText(Path.Combine(_folder, "settings.json"));
        // The file does not hold the password's text, yet Load gives it back.
        Assert.DoesNotContain("Pa$$w0rd-Secret", file);
        var loaded = SettingsStore.Load();
        var last = loaded.LastConnection!.ToInfo();
        Assert.Equal(("db1", "Sales", "dev", "Pa$$w0rd-Secret", true), (last.Server, last.Database, last.UserName, last.Password, last.SavePassword));
        Assert.Equal("db1", Assert.Single(loaded.SavedConnections).Server);
        Assert.Equal(["db1"], loaded.RecentServers);
    }

    [Fact]
    public void WithoutSavePasswordNoPasswordIsKept()
    {
        SettingsStore.Remember(new AppSettings(), Sql("db1", save: false));

        var last = SettingsStore.Load().LastConnection!;
        Assert.Null(last.ProtectedPassword);
        Assert.Null(last.ToInfo().Password);
    }

    [Fact]
    public void RememberingAgainReplacesTheSavedEntryAndPutsTheNewestFirst()
    {
        var settings = new AppSettings();
        SettingsStore.Remember(settings, Sql("db1"));
        SettingsStore.Remember(settings, Sql("db2"));
        // "DB1 " matches db1 after trimming and ignoring case: the entry is replaced with the new
        // spelling and password and moves to the front.
        SettingsStore.Remember(settings, Sql("DB1 ", password: "changed"));

        var loaded = SettingsStore.Load();
        Assert.Equal(["DB1", "db2"], loaded.SavedConnections.Select(c => c.Server));
        Assert.Equal("changed", loaded.SavedConnections[0].ToInfo().Password);
        Assert.Equal(["DB1", "db2"], loaded.RecentServers);
    }

    [Fact]
    public void RecentServersKeepTheNewestTen()
    {
        var settings = new AppSettings();
        // Twelve servers against a limit of ten: server12 down to server3 remain, server1 and
        // server2 drop off.
        for (int i = 1; i <= 12; i++) SettingsStore.Remember(settings, Sql("server" + i));

        var recent = SettingsStore.Load().RecentServers;
        Assert.Equal(SettingsStore.MaxRecentServers, recent.Count);
        Assert.Equal("server12", recent[0]);
        Assert.Equal("server3", recent[^1]);
    }

    [Fact]
    public void ForgetRemovesTheSavedConnectionAndTheLastOneWhenItIsTheSame()
    {
        var settings = new AppSettings();
        SettingsStore.Remember(settings, Sql("db1"));
        SettingsStore.Remember(settings, Sql("db2"));

        // db2 was remembered last, so forgetting db1 leaves LastConnection alone; forgetting db2
        // then clears it.
        SettingsStore.Forget(settings, settings.SavedConnections.Single(c => c.Server == "db1"));
        var loaded = SettingsStore.Load();
        Assert.Equal("db2", Assert.Single(loaded.SavedConnections).Server);
        Assert.Equal("db2", loaded.LastConnection!.Server);

        SettingsStore.Forget(settings, settings.SavedConnections.Single());
        loaded = SettingsStore.Load();
        Assert.Empty(loaded.SavedConnections);
        Assert.Null(loaded.LastConnection);
    }

    [Fact]
    public void ADamagedSettingsFileOrProtectedPasswordGivesDefaultsInsteadOfFailing()
    {
        Directory.CreateDirectory(_folder);
        // Truncated JSON loads as defaults rather than throwing.
        File.WriteAllText(Path.Combine(_folder, "settings.json"), "{ \"RecentServers\": [ broken");
        Assert.Empty(SettingsStore.Load().RecentServers);

        var saved = CredentialProtector.Protect("secret");
        // A changed protected value, or text that was never protected, gives null rather than an
        // exception.
        Assert.Null(CredentialProtector.Unprotect(saved[..^4] + "AAAA"));
        Assert.Null(CredentialProtector.Unprotect("not protected"));
    }
}
