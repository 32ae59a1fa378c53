namespace SqlDebugger.App.Services;

/// <summary>Where the update banner is: from no check shown (Hidden) to an update ready to install on restart.</summary>
public enum UpdateState
{
    Hidden,
    Checking,
    Available,
    Downloading,
    ReadyToRestart,
    UpToDate,
    Error
}
