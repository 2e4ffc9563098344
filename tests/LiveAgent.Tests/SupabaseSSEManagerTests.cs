using System.Collections.Concurrent;

namespace LiveAgent.Tests;

/// <summary>The Realtime stand-in in stubs/, run in this process on a free loopback port.</summary>
public sealed class RealtimeServer
{
    public const string ApiKey = "test-key";
    public string Url { get; }

    public RealtimeServer()
    {
        // The port is chosen before the server starts, so the same Url goes into the server's
        // arguments and is used by every test.
        Url = $"https://127.0.0.1:{WebCallQueueProcessorTests.FreePort()}";
        // The certificate and key are read from the folder of the bundle named by SSL_CERT_FILE.
        // If the variable is unset, GetDirectoryName returns null and the fixture fails here.
        var certificates = Path.GetDirectoryName(Environment.GetEnvironmentVariable("SSL_CERT_FILE"))
            ?? throw new InvalidOperationException("SSL_CERT_FILE must name stubs/out/bundle.pem (see README)");
        // A one-second heartbeat is why the helpers below drop ping events and why a test can wait
        // for a ping. Sessions 1 to 4 each use one mode, and only guest-no is listed as DENIED for
        // session 4.
        string[] args = ["--urls", Url, "--ApiKey", ApiKey, "--HeartbeatSeconds", "1",
            "--Kestrel:Certificates:Default:Path", Path.Combine(certificates, "cert.pem"),
            "--Kestrel:Certificates:Default:KeyPath", Path.Combine(certificates, "key.pem"),
            "--Sessions:1:Mode", "Open Door", "--Sessions:2:Mode", "PIN", "--Sessions:2:Secret", "2468",
            "--Sessions:3:Mode", "Password", "--Sessions:3:Secret", "s3cret", "--Sessions:4:Mode", "Access List",
            "--Sessions:4:Guests:guest-no", "DENIED"];
        // The server runs on a pool thread for the rest of the test run, because nothing here
        // stops it.
        _ = Task.Run(() => typeof(Program).Assembly.EntryPoint!.Invoke(null, [args]));
        using var client = new HttpClient();
        // Any HTTP answer counts as up, since GetAsync throws only when it cannot connect. After
        // 100 tries (about 10 seconds) the filter stops matching and the exception fails the
        // fixture.
        for (var tries = 0; ; tries++)
        {
            try { client.GetAsync(Url).Wait(); return; }
            catch (AggregateException) when (tries < 100) { Thread.Sleep(100); }
        }
    }

    /// <summary>A POST as the host or the web call queue sends it; returns how many streams it reached.</summary>
    public async Task<string> Publish(string query, string body)
    {
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Add("apikey", ApiKey);
        var response = await client.PostAsync($"{Url}/functions/v1/Realtime?{query}", new StringContent(body));
        return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
    }
}

public class SupabaseSSEManagerTests(RealtimeServer server) : IClassFixture<RealtimeServer>, IDisposable
{
    private BlockingCollection<string> _events = new();
    private SupabaseSSEManager? _manager;

    /// <summary>A new manager whose events, and only its, are read from then on.</summary>
    private SupabaseSSEManager Manager()
    {
        _manager?.Dispose();
        // The handlers capture this local collection, so events from a disposed manager go to the
        // old collection and never reach Until.
        var events = _events = new BlockingCollection<string>();
        _manager = new SupabaseSSEManager(server.Url, RealtimeServer.ApiKey);
        _manager.OnStatusUpdate += events.Add;
        _manager.OnDataReceived += data => events.Add("data " + data);
        _manager.OnConnected += () => events.Add("connected");
        _manager.OnStatusStopped += () => events.Add("stopped");
        _manager.OnCommunicationStateChanged += busy => events.Add("busy " + busy);
        return _manager;
    }

    /// <summary>The events raised up to and with the expected one, heartbeats left out.</summary>
    private List<string> Until(string expected, int milliseconds = 10000)
    {
        var seen = new List<string>();
        // The wait limit applies to each event in turn, not to the whole call.
        while (_events.TryTake(out var raised, milliseconds))
        {
            // A ping is never added, even when it is the expected event, so Until of the ping text
            // returns only what came before it.
            if (raised != "[SSE] Ping received (Connection stable)") seen.Add(raised);
            if (raised == expected) return seen;
        }
        throw new Xunit.Sdk.XunitException($"no \"{expected}\" after: {string.Join(" | ", seen)}");
    }

    public void Dispose() => _manager?.Dispose();

    [Fact]
    public async Task OpenDoorLinkReportsStatusAndHandsOnData()
    {
        await Manager().Start(1, 7, "Open Door", "", "machine-1");
        var seen = Until("[SSE] Realtime subscription READY");
        // The status lines before "listening" are skipped, since their number is not fixed.
        Assert.Equal(["[SSE] Connected and listening", "busy False", "connected"], seen.SkipWhile(e => !e.Contains("listening")).Take(3));

        // "1" means one stream was open on session 1 and received the post.
        Assert.Equal("1", await server.Publish("sessionID=1", "{\"text\":\"hello\"}"));
        Assert.Equal(["[SSE] Received data update", "busy True", "data {\"text\":\"hello\"}", "busy False"], Until("busy False"));
        // A ping within the wait shows the stream is still open after handing the data on.
        Until("[SSE] Ping received (Connection stable)");
    }

    [Fact]
    public async Task CredentialsOfEachModeAreCheckedAndTheHostDecidesOnGuests()
    {
        await Manager().Start(2, 7, "PIN", "2468", "machine-1");
        Until("[SSE] Connected and listening");

        await Manager().Start(3, 7, "Password", "wrong", "machine-1");
        var seen = Until("stopped");
        Assert.Contains("Unauthorized error", seen);
        // A rejected credential stops the manager rather than being retried.
        Assert.DoesNotContain(seen, e => e.Contains("Reconnecting"));

        await Manager().Start(4, 7, "Access List", "guest-no", "machine-1");
        Assert.Equal(["[SSE] Access denied", "Unauthorized error", "busy False", "stopped"], Until("stopped").TakeLast(4));

        await Manager().Start(4, 7, "Access List", "guest-new", "machine-1");
        Until("[SSE] Guest not approved");
        // For 55 seconds an unapproved guest raises nothing apart from pings.
        Assert.Empty(Drain(55000));
        // The approval reaches no open stream, yet the subscription must become ready within 20
        // seconds.
        Assert.Equal("0", await server.Publish("sessionID=4&guest_id=guest-new", "{\"type\":\"status\",\"status\":\"APPROVED\"}"));
        Until("[SSE] Realtime subscription READY", 20000);
        Assert.Equal("1", await server.Publish("sessionID=4&guest_id=guest-new", "{\"type\":\"status\",\"status\":\"ACCESS_REVOKED\"}"));
        Assert.Equal(["[SSE] Access revoked by host", "Unauthorized error"], Until("Unauthorized error"));
        // Nothing follows a revocation, so no reconnect is attempted.
        Assert.Empty(Drain(1500));
    }

    [Fact]
    public async Task FailedConnectionIsRetriedUntilStoppedAndAnUnchangedStartDoesNothing()
    {
        var manager = Manager();
        await manager.Start(99, 7, "Open Door", "", "machine-1");
        Assert.Equal(["[SSE] Connection Error: HTTP Error: NotFound", "busy False", "[SSE] Reconnecting in 10 seconds"],
            Until("[SSE] Reconnecting in 10 seconds").TakeLast(3));

        // Start with new arguments during the reconnect wait replaces the connection without
        // raising "stopped".
        await manager.Start(1, 7, "Open Door", "", "machine-1");
        Assert.DoesNotContain("stopped", Until("[SSE] Realtime subscription READY"));
        // Identical arguments while connected raise no events at all.
        await manager.Start(1, 7, "Open Door", "", "machine-1");
        Assert.Empty(Drain(1500));
        // A change in the last argument alone is enough to reconnect.
        await manager.Start(1, 7, "Open Door", "", "machine-2");
        Until("[SSE] Connected and listening");

        await manager.Stop();
        Assert.Equal(["SSE Session Stopped", "stopped"], Until("stopped").TakeLast(2));
        // One "busy False" still follows "stopped".
        Assert.Equal(["busy False"], Drain(1000));
    }

    /// <summary>The events raised within the time, heartbeats left out.</summary>
    private List<string> Drain(int milliseconds)
    {
        var raised = new List<string>();
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        // Math.Max keeps the timeout at or above zero; a negative value such as -1 would make
        // TryTake wait without limit.
        while (_events.TryTake(out var e, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
            if (e != "[SSE] Ping received (Connection stable)") raised.Add(e);
        return raised;
    }
}
