namespace SqlDebugger.App.Models;

/// <summary>
/// How a connection signs in. Windows is the zero value, so a new ConnectionInfo uses Windows
/// authentication; ConnectionViewModel.AuthenticationModes has a label for each mode.
/// </summary>
public enum AuthenticationMode
{
    Windows,
    SqlServer,
    EntraInteractive,
    EntraPassword,
    EntraIntegrated,
    EntraDefault
}
