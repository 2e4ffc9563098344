/*
 * Keeps a server-sent-events stream to the project's functions/v1/Realtime endpoint open for one
 * session, reconnects after drops, and raises events for data, status text and connection state.
 * Start records the session and credentials, cancels any earlier loop and launches SseLoop without
 * awaiting it. Stop and Dispose cancel the same token source. Each loop pass builds a new
 * HttpClient and request and starts a Watchdog; the Watchdog and the reader share
 * _lastActivityTime, and the Watchdog cancels the attempt after more than 45 seconds without data
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace LiveAgent
{
    public class SupabaseSSEManager : IDisposable
    {
        private readonly string _projectUrl;
        private readonly string _apiKey;
        private long _sessionId;
        /// <summary>
        /// Read by the loop and the watchdog on each pass; cleared by Start, Stop and Dispose, by a
        /// revoked-access message, and when the loop ends on its own.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Set when an attempt starts and on every data line; the watchdog measures silence from
        /// it.
        /// </summary>
        private DateTime _lastActivityTime;
        /// <summary>
        /// Belongs to the loop that is running now; each restart cancels and replaces it, and the
        /// loop holds only its token.
        /// </summary>
        private CancellationTokenSource _pollingCts;

        public event Action<string> OnDataReceived;
        public event Action<string> OnStatusUpdate;
        public event Action OnStatusStarted;
        public event Action OnStatusStopped;
        /// <summary>
        /// True while connecting or delivering a data update; false once connected, after each
        /// update and after every attempt.
        /// </summary>
        public event Action<bool> OnCommunicationStateChanged;
        public event Action OnConnected;

        /// <summary>
        /// Values from the last Start call, compared with the next call's to decide whether a
        /// restart is needed.
        /// </summary>
        private string _securityMode = "";
        private string _extraCredential = "";
        private string _idMachine = "";

        public SupabaseSSEManager(string projectUrl, string apiKey)
        {
            _projectUrl = projectUrl;
            _apiKey = apiKey;
        }

        /// <summary>
        /// The returned task is already complete, because the connection runs in the background.
        /// For example, calling Start(42, …) twice with the same arguments makes the second call
        /// return at once without raising any event.
        /// </summary>
        public Task Start(long sessionId, int magic, string securityMode = "", string extraCredential = "", string idMachine = "")
        {
            if (_isRunning && _sessionId == sessionId && 
                _securityMode == securityMode && 
                _extraCredential == extraCredential &&
                _idMachine == idMachine)
            {
                return Task.CompletedTask; // Already running with same session ID and credentials
            }

            // Cancelling before replacing makes the old loop's pending read or delay throw, and it
            // then exits quietly through the check at its end, so it raises no stopped event after
            // the new start.
            _isRunning = false;
            _pollingCts?.Cancel();
            _pollingCts?.Dispose();
            _pollingCts = null;

            _sessionId = sessionId;
            _securityMode = securityMode;
            _extraCredential = extraCredential;
            _idMachine = idMachine;
            _isRunning = true;
            _pollingCts = new CancellationTokenSource();

            OnStatusUpdate?.Invoke($"SSE Connecting: Session {sessionId}");
            OnStatusStarted?.Invoke();

            // The loop gets its own copies of the session and credentials, so a later Start that
            // changes the fields does not change the running loop.
            _ = SseLoop(sessionId, magic, securityMode, extraCredential, idMachine, _pollingCts.Token);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Raises the stopped events even if nothing was running.
        /// </summary>
        public Task Stop()
        {
            _isRunning = false;
            _pollingCts?.Cancel();
            _pollingCts?.Dispose();
            _pollingCts = null;

            OnStatusUpdate?.Invoke("SSE Session Stopped");
            OnStatusStopped?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unlike Stop, this raises no status or stopped events.
        /// </summary>
        public void Dispose()
        {
            _isRunning = false;
            _pollingCts?.Cancel();
            _pollingCts?.Dispose();
            _pollingCts = null;
        }

        private async Task SseLoop(long sessionId, int magic, string securityMode, string extraCredential, string idMachine, CancellationToken managerToken)
        {
            // Reset to zero on each successful connection. Any attempt that ends while the manager
            // is still running adds one, including a stream that closes normally.
            int consecutiveFailures = 0;
            while (!managerToken.IsCancellationRequested && _isRunning)
            {
                // Linked, so cancelling connectionCts from the watchdog or the not-approved path
                // ends only this attempt, while cancelling the manager ends both.
                using (var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(managerToken))
                {
                    try
                    {
                        string projectRef = _projectUrl.Replace("https://", "");
                        string url = $"https://{projectRef}/functions/v1/Realtime?sessionID={sessionId}&magic={magic}&idMachine={Uri.EscapeDataString(idMachine)}";
                        // Taken before the credentials are appended, so the status message at
                        // connect time leaves out the PIN, password or guest id.
                        string logUrl = url;

                        // Append security credentials for verification
                        if (!string.IsNullOrEmpty(securityMode) && securityMode != "Open Door")
                        {
                            string escapedCred = Uri.EscapeDataString(extraCredential ?? "");
                            if (securityMode.Equals("PIN", StringComparison.OrdinalIgnoreCase))
                            {
                                url += "&pin=" + escapedCred;
                            }
                            else if (securityMode.Equals("Password", StringComparison.OrdinalIgnoreCase))
                            {
                                url += "&password=" + escapedCred;
                            }
                            else if (securityMode.Equals("Access List", StringComparison.OrdinalIgnoreCase))
                            {
                                url += "&guest_id=" + escapedCred;
                            }
                        }

                        // A new client is made for each attempt and disposed when the attempt
                        // ends.
                        using (var httpClient = new HttpClient())
                        {
                            httpClient.DefaultRequestHeaders.Add("apikey", _apiKey);
                            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + _apiKey);
                            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
                            // The stream stays open with no end, so the client timeout is off and
                            // the watchdog sets the silence limit instead.
                            httpClient.Timeout = Timeout.InfiniteTimeSpan;

                            OnStatusUpdate?.Invoke("[SSE] Connecting to: " + logUrl);
                            OnCommunicationStateChanged?.Invoke(true);

                            // Resetting before the watchdog starts keeps the previous attempt's
                            // old timestamp from cutting this one at once. Because the watchdog
                            // starts before GetAsync, a server that never sends headers is cut off
                            // as well.
                            _lastActivityTime = DateTime.UtcNow;
                            _ = Watchdog(connectionCts, managerToken);

                            // ResponseHeadersRead returns once the headers arrive, so the body can
                            // be read as a stream instead of buffered.
                            using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, connectionCts.Token))
                            {
                                if (!response.IsSuccessStatusCode)
                                {
                                    string errorBody = await response.Content.ReadAsStringAsync();
                                    OnStatusUpdate?.Invoke($"[SSE] Connection failed: {response.StatusCode} ({(int)response.StatusCode})");
                                    if (!string.IsNullOrEmpty(errorBody))
                                    {
                                        OnStatusUpdate?.Invoke("[SSE] Detail: " + errorBody);
                                    }

                                    // A 401 response with "Guest not approved" waits 60 seconds
                                    // and tries again without counting a failure. "Guest denied"
                                    // and any other 401 leave the loop for good. Other error codes
                                    // throw to the general catch and follow the reconnect backoff.
                                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                                    {
                                        if (errorBody != null && errorBody.Contains("Guest not approved"))
                                        {
                                            OnStatusUpdate?.Invoke("[SSE] Guest not approved");
                                            // This attempt is over: its watchdog ends rather than
                                            // take the wait for silence.
                                            connectionCts.Cancel();
                                            // continue skips the backoff and the failure count. If
                                            // the delay is cancelled, the while condition then
                                            // ends the loop.
                                            try { await Task.Delay(60000, managerToken); continue; } catch { continue; }
                                        }
                                        else if (errorBody != null && errorBody.Contains("Guest denied"))
                                        {
                                            OnStatusUpdate?.Invoke("[SSE] Access denied");
                                            OnStatusUpdate?.Invoke("Unauthorized error");
                                            // break leaves the retry loop, and the code after it
                                            // raises OnStatusStopped because the manager was not
                                            // cancelled.
                                            break;
                                        }
                                        else
                                        {
                                            OnStatusUpdate?.Invoke("Unauthorized error");
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception($"HTTP Error: {response.StatusCode}");
                                    }
                                }

                                OnStatusUpdate?.Invoke("[SSE] Connected and listening");
                                OnCommunicationStateChanged?.Invoke(false);
                                OnConnected?.Invoke();
                                consecutiveFailures = 0;

                                using (var stream = await response.Content.ReadAsStreamAsync(connectionCts.Token))
                                using (var reader = new System.IO.StreamReader(stream))
                                {
                                    while (!connectionCts.Token.IsCancellationRequested)
                                    {
                                        // A null line means the server closed the stream. The
                                        // attempt then ends normally and the reconnect backoff
                                        // applies.
                                        string line = await reader.ReadLineAsync(connectionCts.Token);
                                        if (line == null) break;

                                        // Only data: lines count as activity, so other SSE fields
                                        // or comment lines do not reset the watchdog. Substring(5)
                                        // drops the prefix and Trim drops the space, so "data: x"
                                        // gives "x".
                                        if (!string.IsNullOrWhiteSpace(line) && line.StartsWith("data:"))
                                        {
                                            _lastActivityTime = DateTime.UtcNow;
                                            string data = line.Substring(5).Trim();

                                            // Payloads are sorted by substring, not parsed as
                                            // JSON, so the key spacing must match exactly. For
                                            // example, a payload written as "type": "heartbeat"
                                            // with a space does not match and is delivered as a
                                            // data update.
                                            if (data.Contains("\"type\":\"heartbeat\"") || data.Contains("\"message\":\"Connected") || data == "heartbeat")
                                            {
                                                OnStatusUpdate?.Invoke("[SSE] Ping received (Connection stable)");
                                            }
                                            else if (data.Contains("\"type\":\"status\"") || data.Contains("\"type\":\"error\""))
                                            {
                                                // A status or error payload with no known status is
                                                // reported raw under "Status:".
                                                if (data.Contains("\"status\":\"READY\""))
                                                {
                                                    OnStatusUpdate?.Invoke("[SSE] Realtime subscription READY");
                                                }
                                                else if (data.Contains("\"status\":\"APPROVED\""))
                                                {
                                                    OnStatusUpdate?.Invoke("[SSE] Access approved");
                                                }
                                                else if (data.Contains("\"status\":\"PENDING_APPROVAL\""))
                                                {
                                                    OnStatusUpdate?.Invoke("[SSE] Waiting for host approval");
                                                }
                                                else if (data.Contains("\"status\":\"ACCESS_REVOKED\""))
                                                {
                                                    OnStatusUpdate?.Invoke("[SSE] Access revoked by host");
                                                    OnStatusUpdate?.Invoke("Unauthorized error");
                                                    // Returns straight from the loop, so unlike the 401
                                                    // breaks, this path does not reach the final
                                                    // OnStatusStopped.
                                                    _isRunning = false;
                                                    connectionCts.Cancel();
                                                    return;
                                                }
                                                else if (data.Contains("\"status\":\"DENIED\""))
                                                {
                                                    // Only reported here; the connection stays open and
                                                    // reading goes on.
                                                    OnStatusUpdate?.Invoke("[SSE] Access denied by host");
                                                }
                                                else
                                                {
                                                    OnStatusUpdate?.Invoke("[SSE] Status: " + data);
                                                }
                                            }
                                            else
                                            {
                                                OnStatusUpdate?.Invoke("[SSE] Received data update");
                                                OnCommunicationStateChanged?.Invoke(true);
                                                // Handlers run on the loop before the next line is
                                                // read, so a slow handler also delays heartbeat
                                                // processing.
                                                OnDataReceived?.Invoke(data);
                                                // The short pause keeps the communication indicator
                                                // visible; cancelling the manager here ends the
                                                // attempt, and the indicator is reset below.
                                                await Task.Delay(100, managerToken);
                                                OnCommunicationStateChanged?.Invoke(false);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) when (!managerToken.IsCancellationRequested)
                    {
                        OnStatusUpdate?.Invoke("[SSE] Connection heartbeat timeout or drop detected. Reconnecting...");
                    }
                    catch (Exception ex) when (!managerToken.IsCancellationRequested)
                    {
                        OnStatusUpdate?.Invoke($"[SSE] Connection Error: {ex.Message}");
                    }
                    // A stop or restart ends the attempt without a message.
                    catch (OperationCanceledException) { }

                    // Clears the indicator after each attempt, whether it succeeded or failed.
                    OnCommunicationStateChanged?.Invoke(false);
                }

                // Reached after a stream ends, a watchdog timeout or an error, but not after a
                // break or continue above.
                if (_isRunning && !managerToken.IsCancellationRequested)
                {
                    consecutiveFailures++;
                    // For example, the first three failures in a row wait 10 seconds each, and the
                    // fourth and later wait 30 seconds.
                    int delaySecs = consecutiveFailures <= 3 ? 10 : 30;
                    OnStatusUpdate?.Invoke($"[SSE] Reconnecting in {delaySecs} seconds");
                    try { await Task.Delay(delaySecs * 1000, managerToken); } catch (OperationCanceledException) { break; }
                }
            }

            // A cancelled loop was stopped or replaced by Stop, Start or Dispose, which own the
            // flag and the stopped notification from then on.
            if (managerToken.IsCancellationRequested) return;
            // Reached only after a 401 break, because a cancelled manager returned above and a
            // revoked access returned inside the loop.
            _isRunning = false;
            OnCommunicationStateChanged?.Invoke(false);
            OnStatusStopped?.Invoke();
        }

        /// <summary>
        /// Checks every 10 seconds, so a cut comes between 45 and about 55 seconds of silence. For
        /// example, with activity at watchdog start, checks at 10 through 40 seconds pass and the
        /// check at 50 seconds cancels. It also stops once either token is cancelled or _isRunning
        /// is false.
        /// </summary>
        private async Task Watchdog(CancellationTokenSource connectionCts, CancellationToken managerToken)
        {
            try
            {
                while (!managerToken.IsCancellationRequested && _isRunning && !connectionCts.IsCancellationRequested)
                {
                    await Task.Delay(10000, managerToken);
                    if (connectionCts.IsCancellationRequested || managerToken.IsCancellationRequested) break;

                    var elapsed = DateTime.UtcNow - _lastActivityTime;
                    if (elapsed.TotalSeconds > 45)
                    {
                        OnStatusUpdate?.Invoke($"[SSE] Heartbeat failure (Silent for {elapsed.TotalSeconds:N0}s). Reconnecting...");
                        // The catch covers a source already disposed when its attempt ended;
                        // either way the watchdog stops after one try.
                        try { connectionCts.Cancel(); break; } catch { break; }
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                // A throwing status handler is ignored here too, because nothing awaits this task.
                try { OnStatusUpdate?.Invoke("[SSE] Watchdog error: " + ex.Message); } catch { }
            }
        }
    }
}
