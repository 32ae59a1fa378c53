#nullable enable
using System.Net;
using System.Net.Sockets;
using LicenseServiceStandIn;
using SqlDebugger.App.Licensing;
using Xunit;

namespace App.Tests;

public sealed class LicenseServiceFixture : IAsyncLifetime
{
    public LicenseServer Server { get; private set; } = null!;
    public async Task InitializeAsync() => Server = await LicenseServer.StartAsync();
    public async Task DisposeAsync() => await Server.DisposeAsync();
}

/// <summary>The licence through LicenseManager, with LicenseClient against the stand-in licence server and a test clock.</summary>
public sealed class LicenseTests : IClassFixture<LicenseServiceFixture>, IDisposable
{
    private const string Key = "ABCD-1234-EFGH-5678";
    /// <summary>
    /// The trial ends at Start plus its 30 days; that end date is what the tamper test looks for in
    /// the file.
    /// </summary>
    private static readonly DateTime Start = new(2026, 3, 2, 12, 0, 0, DateTimeKind.Utc);
    private readonly LicenseServer _server;
    private readonly string _dir = Directory.CreateTempSubdirectory("license-").FullName;
    /// <summary>
    /// The clock the manager reads; tests move it between runs.
    /// </summary>
    private DateTime _now = Start;

    public LicenseTests(LicenseServiceFixture fixture) => _server = fixture.Server;

    public void Dispose() => Directory.Delete(_dir, true);

    private string FilePath => Path.Combine(_dir, "license.json");

    /// <summary>A start of the program as App makes it: the manager over license.json, EnsureTrial, RegisterStart.</summary>
    private LicenseManager Run(string? url = null, bool first = false)
    {
        // Each Run is a fresh manager over the same file, as after a restart; only the clock and
        // the file carry over.
        var manager = new LicenseManager(new LicenseStore(FilePath), new LicenseClient(url ?? _server.Url, TimeSpan.FromSeconds(5)), "1.0.0", () => _now);
        // EnsureTrial returns true only on the first run, when it starts the trial.
        Assert.Equal(first, manager.EnsureTrial());
        manager.RegisterStart();
        return manager;
    }

    [Fact]
    public void FirstRunStartsTheTrialWhichAllowsDebugging()
    {
        var manager = Run(first: true);
        Assert.Equal(LicenseStatus.Trial, manager.Status);
        Assert.True(manager.IsAllowed);
        Assert.Equal(30, manager.DaysLeft);

        _now = Start.AddDays(10);
        var later = Run();
        Assert.Equal(LicenseStatus.Trial, later.Status);
        Assert.True(later.IsAllowed);
        Assert.Equal(20, later.DaysLeft);
    }

    /// <summary>
    /// One minute before the end is still the last day, with 0 days left; a day past the end the
    /// trial has expired and DaysLeft is null.
    /// </summary>
    [Theory]
    [InlineData(-1, LicenseStatus.Trial, true, 0)] // a minute before the end: its last day
    [InlineData(24 * 60, LicenseStatus.TrialExpired, false, null)] // the day after
    public void TrialEndsAfterThirtyDays(int minutesAfterEnd, LicenseStatus status, bool allowed, int? daysLeft)
    {
        Run(first: true);
        _now = Start.AddDays(LicenseManager.TrialDays).AddMinutes(minutesAfterEnd);
        var manager = Run();
        Assert.Equal(status, manager.Status);
        Assert.Equal(allowed, manager.IsAllowed);
        Assert.Equal(daysLeft, manager.DaysLeft);
    }

    [Fact]
    public void SettingTheClockBackGivesNoTrialBack()
    {
        Run(first: true);
        _now = Start.AddDays(31);
        Run();
        // Having run at day 31, the stored state keeps the trial expired when the clock later
        // reads day 5.
        _now = Start.AddDays(5);
        var manager = Run();
        Assert.Equal(LicenseStatus.TrialExpired, manager.Status);
        Assert.False(manager.IsAllowed);
    }

    [Fact]
    public async Task KeyRefusedByTheServiceAllowsNothingAfterTheTrial()
    {
        Run(first: true);
        _now = Start.AddDays(40);
        var manager = Run();
        // The key is trimmed before it is stored, and the service's refusal message is kept and
        // shown in StatusText.
        Assert.Equal(LicenseStatus.Invalid, await manager.ApplyKeyAsync(" " + Key + " "));
        Assert.False(manager.IsAllowed);
        Assert.StartsWith("AZF01", manager.State.Message);
        Assert.Contains(manager.State.Message!, manager.StatusText);
        // The refused check still counts as a validation at the current time.
        Assert.Equal(_now, manager.State.LastValidatedUtc);

        var restarted = Run();
        Assert.Equal(Key, restarted.State.LicenseKey);
        Assert.Equal(LicenseStatus.Invalid, restarted.Status);
        Assert.False(restarted.IsAllowed);
    }

    [Fact]
    public async Task MalformedKeyIsNotTaken()
    {
        var manager = Run(first: true);
        // A malformed key throws instead of being checked, and nothing is stored.
        await Assert.ThrowsAsync<ArgumentException>(() => manager.ApplyKeyAsync("key?"));
        Assert.False(manager.State.HasKey);
    }

    [Fact]
    public async Task UnreachableServiceLeavesTheKeyUnverifiedAndOnlyTheTrialAllows()
    {
        // Nothing listens at that address: the key stays Unverified and only the running trial
        // allows debugging; after day 31 nothing does.
        var manager = Run(ClosedPortUrl(), first: true);
        Assert.Equal(LicenseStatus.Unverified, await manager.ApplyKeyAsync(Key));
        Assert.True(manager.IsAllowed);

        _now = Start.AddDays(31);
        var later = Run(ClosedPortUrl());
        Assert.Equal(LicenseStatus.Unverified, await later.ValidateAsync());
        Assert.False(later.IsAllowed);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task DamagedLicenseFileIsTamperedAndGivesNoTrial(bool unreadable)
    {
        Run(first: true);
        var json = File.ReadAllText(FilePath);
        // Either half the file is cut off so it cannot be read, or the trial end moves a year
        // later; both count as tampering.
        Assert.Contains("2026-04-01", json);
        File.WriteAllText(FilePath, unreadable ? json[..(json.Length / 2)] : json.Replace("2026-04-01", "2027-04-01"));

        var manager = Run();
        Assert.Equal(LicenseStatus.Tampered, manager.Status);
        Assert.Equal(unreadable, manager.State.Unreadable);
        Assert.False(manager.IsAllowed);

        // Neither a refused key nor removing it brings the trial back.
        Assert.Equal(LicenseStatus.Invalid, await manager.ApplyKeyAsync(Key));
        Assert.False(manager.IsAllowed);
        manager.RemoveKey();
        var restarted = Run();
        Assert.Equal(LicenseStatus.TrialExpired, restarted.Status);
        Assert.False(restarted.IsAllowed);
    }

    [Fact]
    public async Task RemoveKeyGoesBackToTheTrial()
    {
        var manager = Run(first: true);
        var changes = 0;
        manager.Changed += (_, _) => changes++;
        Assert.Equal(LicenseStatus.Invalid, await manager.ApplyKeyAsync(Key));
        Assert.True(manager.IsAllowed); // the trial still runs

        manager.RemoveKey();
        // ApplyKeyAsync and RemoveKey each raise Changed once.
        Assert.Equal(2, changes);
        Assert.False(manager.State.HasKey);
        Assert.Null(manager.State.Message);
        var restarted = Run();
        Assert.Equal(LicenseStatus.Trial, restarted.Status);
        Assert.False(restarted.State.HasKey);
    }

    [Fact]
    public async Task StartReportReachesTheService()
    {
        var installId = Guid.NewGuid();
        // The base address may end in a slash.
        using var reporter = new AppStartReporter(_server.Url + "/");
        // The key is sent trimmed.
        Assert.True(await reporter.ReportAsync(AppStartReport.ForThisComputer("1.2.3", installId, " " + Key + " ", _now)));
        var report = Assert.Single(_server.Starts, s => s.GetProperty("installId").GetString() == installId.ToString());
        Assert.Equal(Key, report.GetProperty("licenseKey").GetString());
        Assert.Equal("1.2.3", report.GetProperty("version").GetString());
    }

    /// <summary>
    /// A port that was free a moment ago and has nothing listening on it now.
    /// </summary>
    private static string ClosedPortUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }
}
