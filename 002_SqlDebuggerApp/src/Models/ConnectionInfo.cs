/*
 * Holds the settings for one SQL Server connection and their persisted form. ConnectionInfo is
 * what the app edits and connects with: it derives validation and display text and builds the
 * connection string, while the plain password stays out of JSON. SavedConnection is the serialized
 * counterpart. From copies trimmed fields and encrypts the password only when saving it was asked
 * for, and ToInfo decrypts it back.
 */
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;

namespace SqlDebugger.App.Models;

public sealed class ConnectionInfo
{
    public string Server { get; set; } = "";
    public string Database { get; set; } = "";
    public AuthenticationMode Authentication { get; set; }
    public string UserName { get; set; } = "";

    /// <summary>
    /// When true the password is written (protected) into the settings file so the
    /// connection can be restored without typing it again. The password itself is
    /// kept in memory only.
    /// </summary>
    public bool SavePassword { get; set; }

    /// <summary>
    /// Excluded from serialization, so a JSON copy of this object never holds the plain password.
    /// SavedConnection.From is where the password gets protected.
    /// </summary>
    [JsonIgnore]
    public string? Password { get; set; }

    public bool Encrypt { get; set; } = true;
    public bool TrustServerCertificate { get; set; }
    public int ConnectTimeout { get; set; } = 15;

    /// <summary>
    /// Only these two modes send a password. Interactive Entra ID needs a user name but no
    /// password.
    /// </summary>
    [JsonIgnore]
    public bool RequiresCredentials =>
        Authentication is AuthenticationMode.SqlServer or AuthenticationMode.EntraPassword;

    [JsonIgnore]
    public bool RequiresUserName =>
        Authentication is AuthenticationMode.SqlServer
            or AuthenticationMode.EntraInteractive
            or AuthenticationMode.EntraPassword;

    /// <summary>
    /// True once a server is set and, for modes that need a user name, a non-blank one is given.
    /// Windows, integrated and default modes need only the server.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Server)
        && (!RequiresUserName || !string.IsNullOrWhiteSpace(UserName));

    /// <summary>
    /// For example, Server "db1" with Database "Sales" gives "db1  ·  Sales", and an empty database
    /// shows just the server.
    /// </summary>
    [JsonIgnore]
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Server)
            ? "(not configured)"
            : string.IsNullOrWhiteSpace(Database) ? Server : $"{Server}  ·  {Database}";

    [JsonIgnore]
    public string AuthenticationDisplay => Authentication switch
    {
        AuthenticationMode.Windows => "Windows authentication",
        AuthenticationMode.SqlServer => $"SQL Server authentication ({UserName})",
        AuthenticationMode.EntraInteractive => $"Microsoft Entra ID - interactive ({UserName})",
        AuthenticationMode.EntraPassword => $"Microsoft Entra ID - password ({UserName})",
        AuthenticationMode.EntraIntegrated => "Microsoft Entra ID - integrated",
        _ => "Microsoft Entra ID - default"
    };

    /// <summary>
    /// With includeDatabase false, the initial catalog stays unset, so SQL Server uses the login's
    /// default database.
    /// </summary>
    public string BuildConnectionString(bool includeDatabase = true)
    {
        // A timeout of 0 or less falls back to 15 seconds. Pooling is off, so each connection is
        // opened fresh rather than taken from a pool.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = Server.Trim(),
            Encrypt = Encrypt,
            TrustServerCertificate = TrustServerCertificate,
            ConnectTimeout = ConnectTimeout <= 0 ? 15 : ConnectTimeout,
            ApplicationName = "RalteVia Debugger",
            Pooling = false
        };

        if (includeDatabase && !string.IsNullOrWhiteSpace(Database))
            builder.InitialCatalog = Database.Trim();

        switch (Authentication)
        {
            case AuthenticationMode.Windows:
                builder.IntegratedSecurity = true;
                break;
            case AuthenticationMode.SqlServer:
                builder.UserID = UserName;
                // A null password is sent as an empty string rather than omitted.
                builder.Password = Password ?? "";
                break;
            case AuthenticationMode.EntraInteractive:
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryInteractive;
                builder.UserID = UserName;
                break;
            case AuthenticationMode.EntraPassword:
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryPassword;
                builder.UserID = UserName;
                builder.Password = Password ?? "";
                break;
            case AuthenticationMode.EntraIntegrated:
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryIntegrated;
                break;
            case AuthenticationMode.EntraDefault:
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryDefault;
                break;
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// A shallow copy. All members are strings, bools, ints or an enum, so the copy shares nothing
    /// mutable with the original.
    /// </summary>
    public ConnectionInfo Clone() => (ConnectionInfo)MemberwiseClone();
}

public sealed class SavedConnection
{
    public string Server { get; set; } = "";
    public string Database { get; set; } = "";
    public AuthenticationMode Authentication { get; set; }
    public string UserName { get; set; } = "";

    /// <summary>The password (Data Protection encrypted), only when the user asked to remember it.</summary>
    public string? ProtectedPassword { get; set; }

    public bool Encrypt { get; set; } = true;
    public bool TrustServerCertificate { get; set; }
    public int ConnectTimeout { get; set; } = 15;
    public DateTime LastUsed { get; set; }

    /// <summary>
    /// Any non-empty protected value counts, without checking that it can still be decrypted.
    /// </summary>
    [JsonIgnore]
    public bool HasPassword => !string.IsNullOrEmpty(ProtectedPassword);

    [JsonIgnore]
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Database) ? Server : $"{Server}  ·  {Database}";

    [JsonIgnore]
    public string Detail
    {
        get
        {
            // Reuses ConnectionInfo's wording by building a throwaway instance with only the mode
            // and user name.
            string who = new ConnectionInfo { Authentication = Authentication, UserName = UserName }.AuthenticationDisplay;
            return HasPassword ? $"{who}, password saved" : who;
        }
    }

    /// <summary>True when this saved entry is the same server, database and sign-in.</summary>
    public bool Matches(ConnectionInfo info) =>
        Same(Server, info.Server) && Same(Database, info.Database)
        && Authentication == info.Authentication && Same(UserName, info.UserName);

    /// <summary>
    /// Trims both sides and ignores case, so " DB1 " matches "db1".
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The password is protected only when saving was asked for, the mode sends a password and the
    /// password is non-empty. LastUsed is stamped in local time.
    /// </summary>
    public static SavedConnection From(ConnectionInfo info) => new()
    {
        Server = info.Server.Trim(), Database = info.Database.Trim(),
        Authentication = info.Authentication, UserName = info.UserName.Trim(),
        ProtectedPassword = info.SavePassword && info.RequiresCredentials && !string.IsNullOrEmpty(info.Password)
            ? Services.CredentialProtector.Protect(info.Password!)
            : null,
        Encrypt = info.Encrypt, TrustServerCertificate = info.TrustServerCertificate,
        ConnectTimeout = info.ConnectTimeout, LastUsed = DateTime.Now
    };

    /// <summary>
    /// SavePassword follows HasPassword, so a restored entry goes on saving its password the next
    /// time From is called.
    /// </summary>
    public ConnectionInfo ToInfo() => new()
    {
        Server = Server, Database = Database, Authentication = Authentication, UserName = UserName,
        Password = HasPassword ? Services.CredentialProtector.Unprotect(ProtectedPassword) : null,
        SavePassword = HasPassword,
        Encrypt = Encrypt, TrustServerCertificate = TrustServerCertificate, ConnectTimeout = ConnectTimeout
    };
}
