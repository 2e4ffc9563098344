/*
 * Keeps outgoing HTTP calls in a disk-backed queue and sends them from a background loop, so
 * callers return once an item is serialized and flushed. Enqueue writes JSON bytes under a shared
 * lock. Start launches ProcessLoopAsync, which takes one item at a time, sends it through
 * SendWebCallAsync, and then either reports success or puts the item back with its retry count.
 * SendWebCallAsync sets a flag that the loop reads right after each send: network failures use no
 * retries and wait on a ping check, while other failures back off exponentially. Nothing is sent
 * until Start has run and IsEnabled is true.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ModernDiskQueue;

namespace LiveAgent;

/// <summary>
/// Non-blocking web call queue using ModernDiskQueue.
/// UI thread enqueues instantly. Background task processes and retries.
/// </summary>
public class WebCallQueueProcessor : IDisposable
{
    private readonly IPersistentQueue _queue;
    private readonly HttpClient _httpClient;
    private readonly CancellationTokenSource _cts;
    private Task? _processingTask;
    private bool _disposed;
    /// <summary>
    /// Written by SendWebCallAsync and read by the loop directly after that call returns, so it
    /// only describes the most recent send.
    /// </summary>
    private bool _lastSendWasNetworkError;

    private const int MaxRetries = 5;
    /// <summary>
    /// Backoff is BaseDelayMs times two to the power of RetryCount, capped at MaxDelayMs; for
    /// example, RetryCount 3 gives 8000 ms.
    /// </summary>
    private const int BaseDelayMs = 1000;
    private const int MaxDelayMs = 30000;
    private const int PollIntervalMs = 2000;

    /// <summary>
    /// Serializes every queue session, because Enqueue runs on the caller's thread while the loop
    /// dequeues and re-enqueues on its own.
    /// </summary>
    private readonly object _queueLock = new();

    public bool IsEnabled { get; set; }
    public event Action<string>? StatusChanged;
    public event Action<WebCallItem, bool, string>? CallCompleted;

    public Dictionary<string, string> DefaultHeaders { get; set; } = new();
    /// <summary>The host pinged to tell whether the network is back.</summary>
    public string PingHost { get; set; } = "8.8.8.8";

    public WebCallQueueProcessor(string storagePath)
    {
        Directory.CreateDirectory(storagePath);
        LaunchTracker.EnsureCommonAccess(storagePath);
        // Waits up to 30 seconds to open the queue at the path, which is created just above.
        _queue = PersistentQueue.WaitFor(storagePath, TimeSpan.FromSeconds(30));
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _cts = new CancellationTokenSource();
    }

    public void Start()
    {
        // The loop observes _cts.Token, so Dispose can stop it.
        _processingTask = Task.Run(() => ProcessLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Enqueue a web call. Returns immediately — ModernDiskQueue persists to disk.
    /// </summary>
    public void Enqueue(WebCallItem item)
    {
        // Serializing outside the lock keeps the locked section short.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(item);
        lock (_queueLock)
        {
            using var session = _queue.OpenSession();
            session.Enqueue(bytes);
            // Flush commits the session, and Enqueue returns only after the commit.
            session.Flush();
        }
        StatusChanged?.Invoke($"Queue: {GetPendingCount()} pending");
    }

    public int GetPendingCount()
    {
        lock (_queueLock)
        {
            return _queue.EstimatedCountOfItemsInQueue;
        }
    }

    private async Task ProcessLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // While disabled, items stay on disk and the loop checks again every
                // PollIntervalMs.
                if (!IsEnabled)
                {
                    await Task.Delay(PollIntervalMs, ct);
                    continue;
                }

                byte[]? bytes;
                lock (_queueLock)
                {
                    using var session = _queue.OpenSession();
                    bytes = session.Dequeue();
                    // After this flush the item is off the disk, which is why every failure path
                    // below puts it back itself.
                    if (bytes != null) session.Flush();
                }

                if (bytes == null)
                {
                    await Task.Delay(PollIntervalMs, ct);
                    continue;
                }

                var item = JsonSerializer.Deserialize<WebCallItem>(bytes);
                // An item that deserializes to null is skipped with no delay.
                if (item == null) continue;

                var (success, responseBody) = await SendWebCallAsync(item, ct);

                if (success)
                {
                    CallCompleted?.Invoke(item, true, responseBody);
                    StatusChanged?.Invoke($"Queue: {GetPendingCount()} pending");
                }
                else
                {
                    // Network down = infinite retry until connection is back.
                    // Other errors = retry up to MaxRetries.
                    if (!_lastSendWasNetworkError)
                    {
                        // Only failures that are not network failures use up a retry.
                        item.RetryCount++;
                    }

                    // When the fifth counted failure is reached, the item is reported as failed
                    // and not re-enqueued, so it leaves the queue.
                    if (item.RetryCount >= MaxRetries)
                    {
                        CallCompleted?.Invoke(item, false, $"Failed after {MaxRetries} retries | {responseBody.Trim()}");
                        StatusChanged?.Invoke($"Queue: {GetPendingCount()} pending");
                    }
                    else
                    {
                        // Re-enqueue for retry
                        var retryBytes = JsonSerializer.SerializeToUtf8Bytes(item);
                        // The retry goes to the tail, so other queued items may be sent before it.
                        lock (_queueLock)
                        {
                            using var session = _queue.OpenSession();
                            session.Enqueue(retryBytes);
                            session.Flush();
                        }

                        var netDown = _lastSendWasNetworkError;
                        // Offline waits are a fixed 10000 ms between pings; other failures use the
                        // backoff, e.g. RetryCount 2 gives min(1000*4, 30000) = 4000 ms.
                        var delay = netDown ? 10000 : Math.Min(BaseDelayMs * (1 << item.RetryCount), MaxDelayMs);
                        var reason = netDown ? $"Network down — waiting to reconnect ({GetPendingCount()} queued)" : $"Retry {item.RetryCount}/{MaxRetries} in {delay}ms | {responseBody.Trim()}";
                        CallCompleted?.Invoke(item, false, reason);
                        StatusChanged?.Invoke($"Queue: {GetPendingCount()} pending{(netDown ? " (offline)" : " (retrying)")}");

                        if (netDown)
                        {
                            // Pings every 10 s until the host answers or the loop is cancelled;
                            // the re-enqueued item is then picked up on a later pass.
                            while (!ct.IsCancellationRequested)
                            {
                                await Task.Delay(delay, ct);
                                if (await IsInternetAliveAsync(ct))
                                {
                                    StatusChanged?.Invoke($"Queue: {GetPendingCount()} pending (online, resuming)");
                                    break;
                                }
                            }
                        }
                        else
                        {
                            await Task.Delay(delay, ct);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelled delays and the cancel rethrown by SendWebCallAsync both end up here
                // and stop the loop.
                break;
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke($"Queue error: {ex.Message}");
                // After any other error the loop pauses for one poll interval; a cancel during
                // that pause ends the loop.
                try { await Task.Delay(PollIntervalMs, ct); }
                catch { break; }
            }
        }
    }

    private async Task<bool> IsInternetAliveAsync(CancellationToken ct)
    {
        try
        {
            using var ping = new System.Net.NetworkInformation.Ping();
            // Sends 32 bytes with a 3000 ms timeout, TTL 64 and don't-fragment set; any exception
            // counts as offline.
            var reply = await ping.SendPingAsync(PingHost, 3000, new byte[32],
                new System.Net.NetworkInformation.PingOptions(64, true));
            return reply.Status == System.Net.NetworkInformation.IPStatus.Success;
        }
        catch { return false; }
    }

    private async Task<(bool success, string responseBody)> SendWebCallAsync(WebCallItem item, CancellationToken ct)
    {
        try
        {
            var request = new HttpRequestMessage
            {
                RequestUri = new Uri(item.Url),
                Method = new HttpMethod(item.Method),
                Content = new StringContent(item.JsonBody, Encoding.UTF8, "application/json")
            };

            foreach (var header in DefaultHeaders)
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            // The client's 30-second timeout throws TaskCanceledException while ct is not
            // cancelled, so it reaches the general catch and counts as a retry.
            var response = await _httpClient.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            _lastSendWasNetworkError = false;
            // A non-success status is a failed call with its body as the reason; clearing the flag
            // makes it use up a retry.
            return (response.IsSuccessStatusCode, body);
        }
        // Only a cancel of the processor ends the loop; the client's own timeout is a failed call.
        // The call was already taken off the disk queue, so it goes back before the loop ends.
        catch (TaskCanceledException) when (ct.IsCancellationRequested)
        {
            var keptBytes = JsonSerializer.SerializeToUtf8Bytes(item);
            lock (_queueLock)
            {
                using var session = _queue.OpenSession();
                session.Enqueue(keptBytes);
                session.Flush();
            }
            throw;
        }
        catch (HttpRequestException)
        {
            // Connection-level failures are treated as the network being down, so the loop waits
            // for a ping reply instead of using up retries.
            _lastSendWasNetworkError = true;
            return (false, "Network down");
        }
        catch (System.Net.Sockets.SocketException)
        {
            _lastSendWasNetworkError = true;
            return (false, "Network down");
        }
        catch (Exception ex)
        {
            _lastSendWasNetworkError = false;
            return (false, ex.Message);
        }
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed) return;
        _disposed = true;
        _cts.Cancel();
        // Waits at most 5 s for the loop and ignores its errors before the client and queue are
        // disposed.
        try { _processingTask?.Wait(TimeSpan.FromSeconds(5)); } catch { }
        _cts.Dispose();
        _httpClient.Dispose();
        _queue.Dispose();
    }
}
