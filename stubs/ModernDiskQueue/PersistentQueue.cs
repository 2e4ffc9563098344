// Stands in for the ModernDiskQueue package, which the NuGet registry here does not serve: a small
// working disk queue with only the members that LiveAgent calls.
namespace ModernDiskQueue;

public interface IPersistentQueue : IDisposable
{
    IPersistentQueueSession OpenSession();
    int EstimatedCountOfItemsInQueue { get; }
}

/// <summary>Enqueues and dequeues take effect at Flush; disposing without Flush drops them.</summary>
public interface IPersistentQueueSession : IDisposable
{
    void Enqueue(byte[] data);
    byte[]? Dequeue();
    void Flush();
}

public static class PersistentQueue
{
    /// <summary>Takes sole hold of the queue folder, waiting up to the timeout for another holder to let go.</summary>
    public static IPersistentQueue WaitFor(string path, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            try { return new DiskQueue(path); }
            catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(100); }
            catch (IOException ex) { throw new TimeoutException($"Could not take hold of the queue at {path} within {timeout}", ex); }
        }
    }
}

/// <summary>Items in first-in-first-out order, kept in one file that is rewritten whole at each flush.</summary>
internal sealed class DiskQueue : IPersistentQueue
{
    private readonly FileStream _hold;
    private readonly string _dataFile;
    private readonly List<byte[]> _items = new();

    public DiskQueue(string path)
    {
        Directory.CreateDirectory(path);
        _hold = new FileStream(Path.Combine(path, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        _dataFile = Path.Combine(path, "queue.dat");
        if (!File.Exists(_dataFile)) return;
        using var reader = new BinaryReader(File.OpenRead(_dataFile));
        while (reader.BaseStream.Position < reader.BaseStream.Length)
            _items.Add(reader.ReadBytes(reader.ReadInt32()));
    }

    public int EstimatedCountOfItemsInQueue { get { lock (_items) return _items.Count; } }

    public IPersistentQueueSession OpenSession() => new Session(this);

    internal byte[]? Peek(int index) { lock (_items) return index < _items.Count ? _items[index] : null; }

    internal void Commit(int taken, List<byte[]> added)
    {
        lock (_items)
        {
            _items.RemoveRange(0, taken);
            _items.AddRange(added);
            var temp = _dataFile + ".tmp";
            using (var writer = new BinaryWriter(File.Create(temp)))
            {
                foreach (var item in _items)
                {
                    writer.Write(item.Length);
                    writer.Write(item);
                }
            }
            File.Move(temp, _dataFile, overwrite: true);
        }
    }

    public void Dispose() => _hold.Dispose();

    private sealed class Session(DiskQueue queue) : IPersistentQueueSession
    {
        private readonly List<byte[]> _added = new();
        private int _taken;

        public void Enqueue(byte[] data) => _added.Add(data);

        public byte[]? Dequeue()
        {
            var item = queue.Peek(_taken);
            if (item != null) _taken++;
            return item;
        }

        public void Flush()
        {
            queue.Commit(_taken, _added);
            _taken = 0;
            _added.Clear();
        }

        public void Dispose() { }
    }
}
