using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LiveAgent.Tests;

public class WebCallQueueProcessorTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh folder, because xUnit creates a new instance per test.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "liveagent-queue-" + Guid.NewGuid().ToString("N"));
    private readonly int _port = FreePort();

    private string Url => $"http://127.0.0.1:{_port}/functions/v1/Realtime?sessionID=7";

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task KeepsCallsOnDiskWhileDisabledThenSendsThemInOrder()
    {
        using var receiver = new Receiver(_port, 200, "stored");
        using (var processor = new WebCallQueueProcessor(_folder))
        {
            var statuses = new List<string>();
            processor.StatusChanged += statuses.Add;
            processor.Start();
            processor.Enqueue(new WebCallItem { Url = Url, Method = "PUT", JsonBody = "{\"n\":1}" });
            processor.Enqueue(new WebCallItem { Url = Url, JsonBody = "{\"n\":2}" });
            // Each Enqueue reports the new pending count before it returns.
            Assert.Equal(new[] { "Queue: 1 pending", "Queue: 2 pending" }, statuses);
            // With IsEnabled left false nothing is sent, and disposing keeps both calls on disk.
            await Task.Delay(2500);
        }
        Assert.Empty(receiver.Requests);

        // A processor opened on the same folder reloads the stored calls.
        using var reopened = new WebCallQueueProcessor(_folder);
        Assert.Equal(2, reopened.GetPendingCount());
        var completed = Collect(reopened);
        // Headers set after the reload still apply to the reloaded calls. The second call has no
        // Method and goes out as POST.
        reopened.DefaultHeaders = new() { ["apikey"] = "key", ["Authorization"] = "Bearer key" };
        reopened.IsEnabled = true;
        reopened.Start();
        foreach (var (method, body) in new[] { ("PUT", "{\"n\":1}"), ("POST", "{\"n\":2}") })
        {
            Assert.True(receiver.Requests.TryTake(out var request, 10000));
            Assert.Equal((method, body), (request.Method, request.Body));
            Assert.Equal(("key", "Bearer key"), (request.Headers["apikey"], request.Headers["Authorization"]));
            // StartsWith allows a charset after the media type.
            Assert.StartsWith("application/json", request.Headers["Content-Type"]);
            Assert.True(completed.TryTake(out var call, 10000));
            Assert.Equal((body, true, "stored"), (call.Item.JsonBody, call.Success, call.Body));
        }
    }

    [Fact]
    public void KeepsACallBeingSentOnDiskWhenDisposed()
    {
        // The answer is held 10 seconds so the processor is disposed while a send is under way.
        using var receiver = new Receiver(_port, 200, "late", TimeSpan.FromSeconds(10));
        using (var processor = new WebCallQueueProcessor(_folder) { IsEnabled = true })
        {
            processor.Start();
            processor.Enqueue(new WebCallItem { Url = Url, JsonBody = "{}" });
            Assert.True(receiver.Requests.TryTake(out _, 10000));
        }
        using var reopened = new WebCallQueueProcessor(_folder);
        Assert.Equal(1, reopened.GetPendingCount());
    }

    [Fact]
    public void RetriesAFailingCallWithDoublingDelayThenGivesUp()
    {
        using var receiver = new Receiver(_port, 500, "broken");
        using var processor = new WebCallQueueProcessor(_folder) { IsEnabled = true };
        var completed = Collect(processor);
        processor.Start();
        processor.Enqueue(new WebCallItem { Url = Url, JsonBody = "{}" });

        // The delay doubles from 2000 ms: 2000, 4000, 8000, 16000. The fifth failure gives up,
        // which makes five requests and leaves the queue empty.
        var expected = new[] { "Retry 1/5 in 2000ms | broken", "Retry 2/5 in 4000ms | broken", "Retry 3/5 in 8000ms | broken",
            "Retry 4/5 in 16000ms | broken", "Failed after 5 retries | broken" };
        foreach (var reason in expected)
        {
            Assert.True(completed.TryTake(out var call, 20000), "no answer before: " + reason);
            Assert.Equal((false, reason), (call.Success, call.Body));
        }
        Assert.Equal(5, receiver.Requests.Count);
        Assert.Equal(0, processor.GetPendingCount());
    }

    [Fact]
    public void RetriesACallThatTimesOut()
    {
        // The answer is held 35 seconds, but the call must fail as retry 1 within 40 seconds.
        using var receiver = new Receiver(_port, 200, "late", TimeSpan.FromSeconds(35));
        using var processor = new WebCallQueueProcessor(_folder) { IsEnabled = true };
        var completed = Collect(processor);
        processor.Start();
        processor.Enqueue(new WebCallItem { Url = Url, JsonBody = "{}" });

        Assert.True(completed.TryTake(out var call, 40000));
        Assert.Equal((false, 1), (call.Success, call.Item.RetryCount));
        Assert.StartsWith("Retry 1/5 in 2000ms | ", call.Body);
    }

    [Fact]
    public void WaitsForTheNetworkWithoutSpendingARetry()
    {
        using var processor = new WebCallQueueProcessor(_folder) { IsEnabled = true, PingHost = "127.0.0.1" };
        var completed = Collect(processor);
        processor.Start();
        // No receiver listens on the port yet.
        processor.Enqueue(new WebCallItem { Url = Url, JsonBody = "{}" });

        Assert.True(completed.TryTake(out var call, 10000));
        Assert.Equal((false, "Network down — waiting to reconnect (1 queued)", 0), (call.Success, call.Body, call.Item.RetryCount));

        // Once a receiver is up, the same call goes through with no retry spent.
        using var receiver = new Receiver(_port, 200, "back");
        Assert.True(completed.TryTake(out call, 20000));
        Assert.Equal((true, "back", 0), (call.Success, call.Body, call.Item.RetryCount));
    }

    private static BlockingCollection<(WebCallItem Item, bool Success, string Body)> Collect(WebCallQueueProcessor processor)
    {
        var calls = new BlockingCollection<(WebCallItem, bool, string)>();
        processor.CallCompleted += (item, success, body) => calls.Add((item, success, body));
        return calls;
    }

    internal static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener is stopped so the caller can bind
        // the port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The receiving server: records each request and answers it with one status and body.</summary>
    private sealed class Receiver : IDisposable
    {
        private readonly HttpListener _listener = new();
        public BlockingCollection<(string Method, string Body, NameValueCollection Headers)> Requests { get; } = new();

        public Receiver(int port, int status, string body, TimeSpan delay = default)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once Dispose closes the listener, which ends the
                    // loop.
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    using var reader = new StreamReader(context.Request.InputStream);
                    // The request is recorded before the delay, so a test sees it while its answer
                    // is still held.
                    Requests.Add((context.Request.HttpMethod, await reader.ReadToEndAsync(), context.Request.Headers));
                    await Task.Delay(delay);
                    context.Response.StatusCode = status;
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
