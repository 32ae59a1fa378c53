using Microsoft.Data.SqlClient;
using SqlDebugger.App.Models;
using SqlDebugger.App.Services;
using SqlDebugger.App.ViewModels;
using Xunit;

namespace SqlDebugger.App.Tests;

public class ConnectionTests
{
    /// <summary>
    /// Every row gets the same user name and password. Only the modes that use them carry them into
    /// the string, and only the Entra modes set Authentication.
    /// </summary>
    [Theory]
    [InlineData(AuthenticationMode.Windows, true, "", "", null)]
    [InlineData(AuthenticationMode.SqlServer, false, "dev", "pw", null)]
    [InlineData(AuthenticationMode.EntraInteractive, false, "dev", "", SqlAuthenticationMethod.ActiveDirectoryInteractive)]
#pragma warning disable CS0618 // the app still offers Entra ID password sign-in
    [InlineData(AuthenticationMode.EntraPassword, false, "dev", "pw", SqlAuthenticationMethod.ActiveDirectoryPassword)]
#pragma warning restore CS0618
    [InlineData(AuthenticationMode.EntraIntegrated, false, "", "", SqlAuthenticationMethod.ActiveDirectoryIntegrated)]
    [InlineData(AuthenticationMode.EntraDefault, false, "", "", SqlAuthenticationMethod.ActiveDirectoryDefault)]
    public void TheConnectionStringSignsInAsTheModeSays(AuthenticationMode mode, bool integrated, string user,
        string password, SqlAuthenticationMethod? method)
    {
        // The server name has spaces to trim, and a timeout of 0 comes out as 15 in the string.
        var info = new ConnectionInfo
        {
            Server = " srv ", Database = "Sales", Authentication = mode, UserName = "dev", Password = "pw", ConnectTimeout = 0,
        };

        var b = new SqlConnectionStringBuilder(info.BuildConnectionString());

        Assert.Equal((integrated, user, password), (b.IntegratedSecurity, b.UserID, b.Password));
        Assert.Equal(method ?? SqlAuthenticationMethod.NotSpecified, b.Authentication);
        // Pooling is off in the built string in every mode.
        Assert.Equal(("srv", "Sales", 15, false), (b.DataSource, b.InitialCatalog, b.ConnectTimeout, b.Pooling));
        // A new connection checks the server's certificate; trusting it is the user's choice.
        Assert.False(b.TrustServerCertificate);
        // With includeDatabase false no catalog is named at all.
        Assert.Equal("", new SqlConnectionStringBuilder(info.BuildConnectionString(includeDatabase: false)).InitialCatalog);
    }

    /// <summary>
    /// Surrounding spaces are allowed; plain http and an address without a scheme are not.
    /// </summary>
    [Theory]
    [InlineData("https://updates.example/feed", true)]
    [InlineData(" https://updates.example/feed ", true)]
    [InlineData("http://updates.example/feed", false)]
    [InlineData("updates.example/feed", false)]
    public void OnlyAnHttpsAddressIsAnUpdateFeed(string url, bool ok) => Assert.Equal(ok, VelopackUpdateService.IsFeedUrl(url));

    [Fact]
    public void UpdatesAreNotOfferedWhenVelopackDidNotInstallTheApp()
    {
        // As the test name says, null here is the case of an app that Velopack did not install;
        // IsSupported is then false and a reason is given.
        var service = new VelopackUpdateService(null, useBetaChannel: false);

        Assert.False(service.IsSupported);
        Assert.False(string.IsNullOrEmpty(service.UnsupportedReason));
    }
}
