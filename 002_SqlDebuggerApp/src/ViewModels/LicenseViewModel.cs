/*
 * Exposes the licensing state held by a LicenseManager to WPF bindings as display texts, banner
 * and severity values, and commands for verifying, removing, entering or buying a key. Every
 * computed property reads the manager on demand, so nothing is cached; Refresh raises change
 * notifications for all of them, and it runs whenever the manager fires Changed (moved onto the UI
 * thread) and after each command finishes. RequireAsync is the gate for paid features: it passes
 * when the manager allows use and otherwise shows one prompt at a time. The busy flag and the key
 * text drive which commands can run.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
using SqlDebugger.App.Licensing;
using SqlDebugger.App.Services;
using LicenseManager = SqlDebugger.App.Licensing.LicenseManager;

namespace SqlDebugger.App.ViewModels;

public partial class LicenseViewModel : ObservableObject
{
    /// <summary>
    /// Reused in the welcome dialog, the renewal banner and TrialNote, so the feature wording stays
    /// the same everywhere.
    /// </summary>
    public const string PaidFeatures = "debugging and saving procedures to the database";
    public const string FreeFeatures = "open procedures and functions, read their code and run queries";

    private readonly LicenseManager _manager;
    /// <summary>
    /// Callback that opens the settings page; it is used by EnterKey and by the welcome dialog.
    /// </summary>
    private readonly System.Action _openSettings;

    /// <summary>
    /// Hides the banner until a key verification completes without an exception, which resets it so
    /// that the banner for the new state shows again.
    /// </summary>
    [ObservableProperty]
    private bool _isBannerDismissed;

    /// <summary>
    /// Set while RequireAsync awaits its dialog, so that a second gated call made meanwhile returns
    /// false instead of stacking another prompt.
    /// </summary>
    private bool _promptOpen;

    /// <summary>
    /// Starts as the stored key (or empty) and re-evaluates VerifyCommand on every edit.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand))]
    private string _keyInput;

    /// <summary>
    /// Disables both key commands while a verification or validation is in flight.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand), nameof(RemoveKeyCommand))]
    private bool _isBusy;

    /// <summary>
    /// Outcome text of the last verify or remove action, paired with the severity below for
    /// display.
    /// </summary>
    [ObservableProperty]
    private string? _lastResult;

    [ObservableProperty]
    private InfoBarSeverity _lastResultSeverity;

    public LicenseViewModel(LicenseManager manager, System.Action openSettings)
    {
        _manager = manager;
        _openSettings = openSettings;
        _keyInput = manager.State.LicenseKey ?? "";
        // Changed may be raised off the UI thread, so Refresh is marshalled before notifying
        // bindings.
        manager.Changed += (_, _) => OnUiThread(Refresh);
    }

    private static void OnUiThread(System.Action action)
    {
        // With no current Application (for example outside a running WPF app) or when already on
        // its thread, the action runs synchronously; otherwise it is queued without waiting.
        var dispatcher = (System.Windows.Application.Current as DispatcherObject)?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) action();
        else dispatcher.InvokeAsync(action);
    }

    public bool RenewalDue => _manager.RenewalDue;
    public LicenseManager Manager => _manager;
    public LicenseStatus Status => _manager.Status;
    public string StatusText => _manager.StatusText;
    public bool IsAllowed => _manager.IsAllowed;
    public bool IsLicensed => _manager.IsLicensed;
    /// <summary>
    /// Counts an expired trial as a trial too, unlike the manager's IsLicensed.
    /// </summary>
    public bool IsTrial => Status is LicenseStatus.Trial or LicenseStatus.TrialExpired;
    public bool HasKey => _manager.State.HasKey;
    public int? DaysLeft => _manager.DaysLeft;
    public string LicensedTo => _manager.State.LicensedTo ?? "";
    public string MachineName => _manager.State.MachineName;

    /// Date the current license or trial runs until ("-" when unknown).
    public string ExpiresText
    {
        get
        {
            // Deactivated, Tampered and any other status have no meaningful end date.
            if (Status is not (LicenseStatus.Trial or LicenseStatus.TrialExpired or LicenseStatus.Licensed or LicenseStatus.Expired or LicenseStatus.Unverified))
                return "-";
            // A stored key's expiry takes precedence over the trial expiry.
            var date = _manager.State.HasKey ? _manager.State.ExpiresUtc : _manager.State.TrialExpiresUtc;
            // A missing date, the default DateTime, or a year of 2100 or later all render as "-".
            return date is { } d && d != default && d.Year < 2100 ? d.ToLocalTime().ToString("d") : "-";
        }
    }

    /// <summary>
    /// Example: 1 gives "1 day", 5 gives "5 days".
    /// </summary>
    public static string Days(int? days) => days == 1 ? "1 day" : $"{days} days";

    public string ExpiresLabel => Status is LicenseStatus.TrialExpired or LicenseStatus.Expired ? "Expired on" : "Valid until";

    public string LastVerifiedText =>
        _manager.State.LastValidatedUtc is { } d ? d.ToLocalTime().ToString("g") : "never";

    public string ServiceMessage => _manager.State.Message ?? "";

    public string PurchaseUrl => "https://www.raltevia.example/sqldebugger";

    /// <summary>Short label for the toolbar button.</summary>
    public string ShortStatus => Status switch
    {
        LicenseStatus.Trial => $"Trial · {Days(DaysLeft)} left",
        LicenseStatus.Licensed => string.IsNullOrWhiteSpace(LicensedTo) ? "Licensed" : $"Licensed to {LicensedTo}",
        LicenseStatus.Unverified => "License verification pending",
        LicenseStatus.TrialExpired => "Trial expired",
        LicenseStatus.Expired => "License expired",
        LicenseStatus.Deactivated => "License deactivated",
        LicenseStatus.Tampered => _manager.State.Unreadable ? "License file damaged" : "Trial data damaged",
        _ => "No valid license",
    };

    /// <summary>
    /// Arm order matters: a due renewal turns any status into a warning first. A trial with 10 days
    /// left is Informational, while 7 days, or an unknown count (null &gt; 7 is false), falls
    /// through to Warning.
    /// </summary>
    public InfoBarSeverity Severity => Status switch
    {
        _ when RenewalDue => InfoBarSeverity.Warning,
        LicenseStatus.Trial when DaysLeft > 7 => InfoBarSeverity.Informational,
        LicenseStatus.Trial or LicenseStatus.Unverified => InfoBarSeverity.Warning,
        LicenseStatus.Licensed => InfoBarSeverity.Success,
        _ => InfoBarSeverity.Error,
    };

    /// <summary>
    /// A dismissal hides the banner in every state. For a trial it shows only at 7 days or fewer,
    /// and a null day count keeps it hidden because the lifted comparison is false.
    /// </summary>
    public bool ShowBanner => !IsBannerDismissed && Status switch
    {
        _ when RenewalDue => true,
        LicenseStatus.Trial => DaysLeft <= 7, // a fresh trial needs no nagging banner
        LicenseStatus.Licensed => false,
        _ => true,
    };

    public string BannerTitle => Status switch
    {
        _ when RenewalDue => DaysLeft is 0 ? "Your license ends today" : $"Your license ends in {Days(DaysLeft)}",
        LicenseStatus.Trial => DaysLeft is 0 ? "Your trial ends today" : $"Your trial ends in {Days(DaysLeft)}",
        LicenseStatus.TrialExpired => "Your trial has expired",
        LicenseStatus.Expired => "Your license has expired",
        LicenseStatus.Deactivated => "Your license has been deactivated",
        LicenseStatus.Unverified => "License not verified yet",
        LicenseStatus.Tampered => _manager.State.Unreadable ? "The license file could not be read" : "Trial information is damaged",
        _ => "License key invalid",
    };

    /// <summary>
    /// The Trial arm comes before the renewal check, so a trial always gets the trial text even if
    /// RenewalDue is set.
    /// </summary>
    public string BannerMessage => Status switch
    {
        LicenseStatus.Trial => "After the trial you can still open procedures and functions, read their code and run queries, but debugging and saving procedures to the database then need a license key. Enter a key or buy one online to keep everything.",
        _ when RenewalDue => $"Renew it online to keep debugging. Without a renewal the debugger is view only from {ExpiresText}: you can still {FreeFeatures}.",
        _ => IsAllowed
            ? "Everything keeps working for now. Enter a valid license key to keep debugging."
            : "You can still open procedures and functions, read their code and run queries. Without a valid license key, debugging and saving procedures to the database are not available.",
    };

    /// <summary>Optional line for the License window: what happens once the trial ends.</summary>
    public string? TrialNote => Status == LicenseStatus.Trial
        ? $"All features until {ExpiresText}. After the trial you can still {FreeFeatures}; {PaidFeatures} then need a license."
        : IsAllowed ? null
        : $"View only: you can {FreeFeatures}. {char.ToUpper(PaidFeatures[0])}{PaidFeatures[1..]} need a license key.";

    /// <summary>Proceeds when allowed, otherwise offers to enter a key or to buy.</summary>
    public async Task<bool> RequireAsync(string feature)
    {
        // Returns true at once with no dialog when use is allowed.
        if (IsAllowed) return true;
        if (_promptOpen) return false;
        _promptOpen = true;
        try
        {
            var choice = await Dialogs.LicensePromptAsync(
                "License required",
                $"{feature} requires a valid license key. {StatusText}\n\nOpening procedures, reading their code and the query window keep working without a license.",
                "Close");
            // Any other choice, such as Close, just ends the prompt.
            switch (choice)
            {
                case LicensePromptChoice.Buy:
                    BuyCommand.Execute(null);
                    break;

                case LicensePromptChoice.EnterKey:
                    EnterKeyCommand.Execute(null);
                    break;
            }
        }
        finally
        {
            _promptOpen = false;
        }
        // Even after Buy or EnterKey it returns false, because those only open a page; the caller
        // must retry once a key has been applied.
        return false;
    }

    public async Task WelcomeAsync()
    {
        // Settings opens only when ConfirmAsync returns true; otherwise the trial simply
        // continues.
        if (await Dialogs.ConfirmAsync(
                "Welcome to RalteVia T-SQL Debugger",
                "A 30-day trial has started on this computer with all features enabled.\n\n" +
                $"After the trial you can still {FreeFeatures}; {PaidFeatures} then need a license key.\n\n" +
                "If you already have a license key, enter it under Settings › License (the gear next to the connection). You can buy a key online at any time.",
                "Enter license key",
                "Start the trial"))
            _openSettings();
    }

    /// <summary>
    /// No manual notification is needed here, because both KeyInput and IsBusy already notify
    /// VerifyCommand when they change.
    /// </summary>
    public bool CanVerify => !IsBusy && !string.IsNullOrWhiteSpace(KeyInput);

    [RelayCommand(CanExecute = nameof(CanVerify))]
    private async Task VerifyAsync()
    {
        IsBusy = true;
        try
        {
            // The manager validates the key; the returned status picks the severity: Unverified
            // gives Warning, Licensed gives Success, anything else gives Error.
            var status = await _manager.ApplyKeyAsync(KeyInput);
            LastResult = _manager.StatusText;
            LastResultSeverity = status == LicenseStatus.Unverified ? InfoBarSeverity.Warning
                : status == LicenseStatus.Licensed ? InfoBarSeverity.Success
                : InfoBarSeverity.Error;
            IsBannerDismissed = false;
        }
        catch (System.ArgumentException ex)
        {
            // A mistyped or invalid key: show it as a message.
            LastResult = ex.Message;
            LastResultSeverity = InfoBarSeverity.Error;
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            LastResult = "The key could not be verified: " + ex.Message;
            LastResultSeverity = InfoBarSeverity.Error;
        }
        finally
        {
            IsBusy = false;
            // Refresh runs on every exit path, so the bindings reflect whatever state the manager
            // ended in.
            Refresh();
        }
    }

    /// <summary>
    /// HasKey is computed and raises no change notification of its own, which is why Refresh
    /// notifies RemoveKeyCommand explicitly.
    /// </summary>
    private bool CanRemove() => !IsBusy && HasKey;

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private void RemoveKey()
    {
        _manager.RemoveKey();
        // Clearing the input also disables VerifyCommand, since CanVerify needs non-blank text.
        KeyInput = "";
        LastResult = "License key removed. " + _manager.StatusText;
        LastResultSeverity = InfoBarSeverity.Informational;
        Refresh();
    }

    public async Task RefreshAsync()
    {
        // Without a stored key there is nothing to validate, so only the notifications are
        // re-raised.
        if (!_manager.State.HasKey)
        {
            Refresh();
            return;
        }

        IsBusy = true;
        try
        {
            // Exceptions from validation reach the caller, after the finally block has cleared
            // IsBusy and refreshed.
            await _manager.ValidateAsync();
        }
        finally
        {
            IsBusy = false;
            Refresh();
        }
    }

    [RelayCommand]
    private void EnterKey() => _openSettings();

    [RelayCommand]
    private void Buy() => Dialogs.OpenUrl(PurchaseUrl);

    [RelayCommand]
    private void DismissBanner()
    {
        IsBannerDismissed = true;
        // ShowBanner is computed, so changing the dismissal flag does not notify it automatically.
        OnPropertyChanged(nameof(ShowBanner));
    }

    public void Refresh()
    {
        // Covers every property derived from the manager; a new computed property must be added
        // here or its bindings will go stale.
        foreach (var property in new[]
        {
            nameof(Status), nameof(StatusText), nameof(IsAllowed), nameof(IsLicensed), nameof(IsTrial),
            nameof(HasKey), nameof(DaysLeft), nameof(LicensedTo), nameof(MachineName), nameof(ExpiresText), nameof(ExpiresLabel),
            nameof(LastVerifiedText), nameof(ServiceMessage), nameof(ShortStatus), nameof(Severity), nameof(ShowBanner),
            nameof(BannerTitle), nameof(BannerMessage), nameof(TrialNote), nameof(RenewalDue),
        })
            OnPropertyChanged(property);

        RemoveKeyCommand.NotifyCanExecuteChanged();
    }
}
