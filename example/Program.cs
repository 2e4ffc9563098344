// The library's start: a Realtime link for one session, and a web call queue that publishes each
// line typed on standard input to that session, so that it comes back over the link as data.
// Arguments: <session id> <magic> [security mode] [credential]; PROJECT_URL and API_KEY may be set.
using LiveAgent;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: <session id> <magic> [security mode] [credential]");
    return 1;
}
var sessionId = long.Parse(args[0]);
var projectUrl = Environment.GetEnvironmentVariable("PROJECT_URL") ?? "https://127.0.0.1:54321";
var apiKey = Environment.GetEnvironmentVariable("API_KEY") ?? "local-anon-key";

using var link = new SupabaseSSEManager(projectUrl, apiKey);
link.OnStatusUpdate += text => Console.WriteLine($"Status: {text}");
link.OnDataReceived += data => Console.WriteLine($"Data received: {data}");
link.OnConnected += () => Console.WriteLine("Connected");
link.OnStatusStarted += () => Console.WriteLine("Started");
link.OnStatusStopped += () => Console.WriteLine("Stopped");
link.OnCommunicationStateChanged += busy => Console.WriteLine($"Communicating: {busy}");
await link.Start(sessionId, int.Parse(args[1]), args.ElementAtOrDefault(2) ?? "", args.ElementAtOrDefault(3) ?? "", Environment.MachineName);

var storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveAgent", "WebCallQueue");
using var queue = new WebCallQueueProcessor(storage)
{
    DefaultHeaders = new() { ["apikey"] = apiKey, ["Authorization"] = "Bearer " + apiKey },
    PingHost = "127.0.0.1",
    IsEnabled = true,
};
queue.StatusChanged += text => Console.WriteLine($"Queue status: {text}");
queue.CallCompleted += (item, success, body) => Console.WriteLine($"CallCompleted: {(success ? "success" : "failure")} | {body}");
queue.Start();

while (Console.ReadLine() is { } line)
{
    queue.Enqueue(new WebCallItem { Url = $"{projectUrl}/functions/v1/Realtime?sessionID={sessionId}", JsonBody = line });
}
await link.Stop();
return 0;
