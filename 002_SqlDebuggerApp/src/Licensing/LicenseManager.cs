using System.Net.Http;
using System.Text.RegularExpressions;

namespace SqlDebugger.App.Licensing;

/// <summary>
/// The licence of this install: a trial that starts on the first run, and a key that only the
/// license service can accept. Debugging and saving procedures are allowed while the trial runs or
/// with a key the service accepted; nothing else lets them through.
/// </summary>
public sealed class LicenseManager
{
    public const int TrialDays = 30;

    /// <summary>A licence is due for renewal this many days before it runs out.</summary>
    public const int RenewalDays = 14;

    private static readonly Regex KeyFormat = new("^(?=.{8,100}$)[A-Za-z0-9]+(-[A-Za-z0-9]+)*$");

    private readonly LicenseStore _store;
    private readonly ILicenseClient _client;
    private readonly string _version;
    private readonly Func<DateTime> _clock;

    /// <summary>A null clock reads DateTime.UtcNow.</summary>
    public LicenseManager(LicenseStore store, ILicenseClient client, string version, Func<DateTime>? clock)
    {
        _store = store;
        _client = client;
        _version = version;
        _clock = clock ?? (() => DateTime.UtcNow);
        State = store.Load() ?? new LicenseState();
    }

    public LicenseState State { get; private set; }

    /// <summary>Raised after a key was applied, checked or removed.</summary>
    public event EventHandler? Changed;

    /// <summary>The trial's clock: never earlier than the latest start, so setting the clock back gives no trial back.</summary>
    private DateTime TrialNow => State.LastStartUtc is { } last && last > _clock() ? last : _clock();

    private bool Damaged => State.Unreadable || State.Tampered;

    private bool TrialRunning => !Damaged && State.TrialExpiresUtc is { } end && TrialNow < end;

    public LicenseStatus Status =>
        Damaged ? LicenseStatus.Tampered
        : !State.HasKey ? (TrialRunning ? LicenseStatus.Trial : LicenseStatus.TrialExpired)
        : State.ServiceStatus switch
        {
            null => LicenseStatus.Unverified,
            1 => State.ExpiresUtc < _clock() ? LicenseStatus.Expired : LicenseStatus.Licensed,
            2 => LicenseStatus.Expired,
            3 => LicenseStatus.Deactivated,
            _ => LicenseStatus.Invalid,
        };

    public bool IsLicensed => Status == LicenseStatus.Licensed;

    /// <summary>Debugging and saving: with an accepted key, or while the trial runs (whatever key was entered).</summary>
    public bool IsAllowed => IsLicensed || TrialRunning;

    /// <summary>Whole days until the trial or the licence ends (0 on its last day); null for other states.</summary>
    public int? DaysLeft => Status switch
    {
        LicenseStatus.Trial => DaysUntil(State.TrialExpiresUtc, TrialNow),
        LicenseStatus.Licensed => DaysUntil(State.ExpiresUtc, _clock()),
        _ => null,
    };

    public bool RenewalDue => IsLicensed && DaysLeft <= RenewalDays;

    public string StatusText => Status switch
    {
        LicenseStatus.Trial => $"Trial: {(DaysLeft == 1 ? "1 day" : $"{DaysLeft} days")} left.",
        LicenseStatus.TrialExpired => "The trial has ended.",
        LicenseStatus.Licensed => State.LicensedTo is { Length: > 0 } to ? $"The license key is valid, licensed to {to}." : "The license key is valid.",
        LicenseStatus.Expired => "The license has expired." + ServiceMessage,
        LicenseStatus.Deactivated => "The license key has been deactivated." + ServiceMessage,
        LicenseStatus.Invalid => "The license service did not accept the key." + ServiceMessage,
        LicenseStatus.Unverified => "The key could not be verified because the license service could not be reached; it is checked again at the next start.",
        _ => State.Unreadable ? "The license file could not be read." : "The trial information in the license file has been changed.",
    };

    private string ServiceMessage => string.IsNullOrWhiteSpace(State.Message) ? "" : " " + State.Message;

    private static int? DaysUntil(DateTime? end, DateTime now) =>
        end is { } e ? Math.Max(0, (e.ToLocalTime().Date - now.ToLocalTime().Date).Days) : null;

    /// <summary>Starts the trial when there is no license.json yet; true on that first run.</summary>
    public bool EnsureTrial()
    {
        if (_store.Exists) return false;
        var now = _clock();
        State = new LicenseState { TrialStartedUtc = now, TrialExpiresUtc = now.AddDays(TrialDays), LastStartUtc = now };
        _store.Save(State);
        return true;
    }

    /// <summary>Records this start as the latest one. A damaged file is left as it is.</summary>
    public void RegisterStart()
    {
        var now = _clock();
        if (Damaged || now <= State.LastStartUtc) return;
        State.LastStartUtc = now;
        _store.Save(State);
    }

    /// <summary>
    /// Keeps the key and asks the license service about it; its answer decides the status, and
    /// without an answer the key stays Unverified. ArgumentException for a key that is not well formed.
    /// </summary>
    public async Task<LicenseStatus> ApplyKeyAsync(string key, CancellationToken ct = default)
    {
        key = key?.Trim() ?? "";
        if (!KeyFormat.IsMatch(key))
            throw new ArgumentException("This is not a license key: a key is 8 to 100 letters and digits in groups separated by dashes.", nameof(key));
        if (key != State.LicenseKey || Damaged)
        {
            State = Fresh(key);
            _store.Save(State);
        }
        return await ValidateAsync(ct);
    }

    /// <summary>Asks the license service about the stored key again; offline the last answer stays.</summary>
    public async Task<LicenseStatus> ValidateAsync(CancellationToken ct = default)
    {
        if (!State.HasKey) return Status;
        try
        {
            var answer = await _client.ValidateAsync(State.LicenseKey!, State.MachineName, State.LicensedTo ?? "", _version, ct);
            if (Damaged) State = Fresh(State.LicenseKey);
            State.ServiceStatus = answer.license_status;
            State.Message = answer.license_message;
            State.LicensedTo = answer.licensed_to;
            State.ExpiresUtc = answer.license_expires;
            State.LastValidatedUtc = _clock();
            _store.Save(State);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Unreachable (or timed out): the key keeps the service's last answer, Unverified if none.
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return Status;
    }

    public void RemoveKey()
    {
        State = Fresh(null);
        _store.Save(State);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A state with this trial and the given key and no answer yet. From a damaged file nothing is
    /// taken over: the trial counts as over.
    /// </summary>
    private LicenseState Fresh(string? key)
    {
        var now = _clock();
        return Damaged
            ? new LicenseState { TrialStartedUtc = now, TrialExpiresUtc = now, LastStartUtc = now, LicenseKey = key }
            : new LicenseState { TrialStartedUtc = State.TrialStartedUtc, TrialExpiresUtc = State.TrialExpiresUtc, LastStartUtc = State.LastStartUtc, LicenseKey = key };
    }
}
