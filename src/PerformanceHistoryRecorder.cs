/*
 * Keeps a rolling history of whole-machine and per-process performance samples on Windows. The
 * constructor starts a background loop that captures a sample every two seconds. Each capture
 * combines system CPU times, memory status, per-process CPU, memory and IO rates, and a set of PDH
 * counters into one JSON element. The loop keeps the newest 300 elements in a locked queue and
 * rewrites a JSON-lines file from them. Rates are deltas against values saved by the previous
 * capture, Snapshot hands out a copy of the queue with metadata, PulseUi stamps a UI heartbeat
 * whose age each sample reports, and Dispose cancels the loop.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace JalnoRia.Windows.Services;
public sealed class PerformanceHistoryRecorder : IDisposable {
    /// <summary>
    /// With 2-second samples, 300 samples retain 600 seconds, the retainedSeconds value that
    /// Snapshot reports.
    /// </summary>
    private const int MaximumSamples = 300;
    private const int SampleSeconds = 2;
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    private readonly string _path;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _worker;
    private readonly object _sync = new();
    private readonly Queue<JsonElement> _samples = new();
    /// <summary>
    /// Baselines from the previous capture, keyed by process id; the whole map is replaced after
    /// each capture, so exited processes drop out.
    /// </summary>
    private readonly Dictionary<int, (double CpuSeconds, long? ReadBytes, long? WriteBytes)> _previous = new();
    private string? _storageError;
    /// <summary>
    /// Previous GetSystemTimes readings; a zero _kernel means no baseline exists yet.
    /// </summary>
    private ulong _idle;
    private ulong _kernel;
    private ulong _user;
    /// <summary>
    /// Zero means nothing has been captured yet, which makes the first interval 0 and every rate in
    /// that capture null.
    /// </summary>
    private long _lastSampleTick;
    /// <summary>
    /// Starts at construction time, so until the first PulseUi the reported gap is measured from
    /// creation.
    /// </summary>
    private long _lastUiPulse = Environment.TickCount64;
    public PerformanceHistoryRecorder(string directory) {
        _path = Path.Combine(directory, "performance.jsonl");
        // Off Windows no worker runs, so Snapshot always returns an empty sample list.
        _worker = OperatingSystem.IsWindows() ? Task.Run(RunAsync) : Task.CompletedTask;
    }
    /// <summary>
    /// The exchange pairs with the Interlocked.Read in Capture, which runs on the worker thread.
    /// </summary>
    public void PulseUi() => Interlocked.Exchange(ref _lastUiPulse, Environment.TickCount64);
    /// <summary>
    /// The queue is copied under the lock, so callers get a stable array while the worker keeps
    /// enqueueing.
    /// </summary>
    public object Snapshot(DateTimeOffset eventAtUtc) {
        lock (_sync) return new {
            sampleSeconds = SampleSeconds,
            retainedSeconds = MaximumSamples * SampleSeconds,
            eventAtUtc,
            storageError = _storageError,
            samples = _samples.ToArray(),
            boundaries = "CPU is normalized to the whole PC. Missing counters mean unavailable. Gaps may include sleep or a stopped client. History exists only while PIBox runs."
        };
    }
    private sealed record ProcessSample(
        int Pid,
        string Name,
        double? CpuPercent,
        long WorkingSetBytes,
        long PrivateBytes,
        long? ReadBytesPerSecond,
        long? WriteBytesPerSecond);
    /// <summary>
    /// The loop ends once cancellation is requested, whether the flag check or the timer wait sees
    /// it first. Any other failure stores a bounded message and the loop carries on, and the next
    /// good capture clears that message. One NativeCounters instance lasts for the whole loop, so
    /// PDH rates compare consecutive ticks.
    /// </summary>
    private async Task RunAsync() {
        using var counters = new NativeCounters();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(SampleSeconds));
        while (!_shutdown.IsCancellationRequested && await timer.WaitForNextTickAsync(_shutdown.Token).ConfigureAwait(false)) {
            try {
                var sample = Capture(counters);
                lock (_sync) {
                    _storageError = null;
                    _samples.Enqueue(sample);
                    if (_samples.Count > MaximumSamples) _samples.Dequeue();
                }
                // The file is rewritten in full each tick, so it holds one line per retained
                // sample and never more than 300.
                await Task.Run(() => File.WriteAllLines(_path, _samples.Select(sample => sample.GetRawText())), _shutdown.Token).ConfigureAwait(false);
            } catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) {
                break;
            } catch (Exception exception) {
                lock (_sync) _storageError = DiagnosticPrivacy.BoundedError(exception.Message);
            }
        }
    }
    /// <summary>
    /// Capture must run on one thread at a time because it reads and rewrites the tick, system-time
    /// and per-process baselines.
    /// </summary>
    private JsonElement Capture(NativeCounters counters) {
        var timer = Stopwatch.StartNew();
        var now = Environment.TickCount64;
        // Actual elapsed time, not the nominal 2 seconds: ticks 10000 then 12050 give 2.05
        // seconds, and a sleep makes the gap larger.
        var intervalSeconds = _lastSampleTick == 0 ? 0.0 : (now - _lastSampleTick) / 1000.0;
        _lastSampleTick = now;
        double? systemCpu = null;
        if (GetSystemTimes(out var idle, out var kernel, out var user)) {
            // Kernel time from GetSystemTimes includes idle time, so busy time is the total minus
            // the idle delta: a total of 800 with 600 idle gives 25 percent.
            var totalDelta = kernel - _kernel + user - _user;
            if (_kernel != 0 && totalDelta > 0) systemCpu = Math.Round(Math.Clamp(100.0 * (totalDelta - (idle - _idle)) / totalDelta, 0, 100), 2);
            (_idle, _kernel, _user) = (idle, kernel, user);
        }
        // GlobalMemoryStatusEx requires Length to be set to the struct size before the call.
        var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        var memoryValid = GlobalMemoryStatusEx(ref memory);
        var sampled = new List<ProcessSample>();
        var current = new Dictionary<int, (double CpuSeconds, long? ReadBytes, long? WriteBytes)>();
        var unavailable = 0;
        // Each Process is disposed after use, and processes that refuse access are only counted as
        // unavailable.
        foreach (var process in Process.GetProcesses()) using (process) {
            try {
                var name = process.ProcessName;
                var cpuSeconds = process.TotalProcessorTime.TotalSeconds;
                var ioAvailable = GetProcessIoCounters(process.Handle, out var io);
                _previous.TryGetValue(process.Id, out var previous);
                // Normalized to the whole PC: 0.5 CPU seconds over 2 seconds on 4 processors gives
                // 100*0.5/2/4 = 6.25. The value is null on the first capture, for a newly seen id,
                // or when cumulative time drops, as happens when an id is reused.
                double? cpu = intervalSeconds <= 0 || !_previous.ContainsKey(process.Id) || cpuSeconds < previous.CpuSeconds ? null : Math.Round(Math.Clamp(100 * (cpuSeconds - previous.CpuSeconds) / intervalSeconds / Environment.ProcessorCount, 0, 100), 2);
                // A null previous byte count makes the comparison false, so the rate stays null.
                // Otherwise 4,000,000 new bytes over 2 seconds gives 2,000,000 per second.
                long? read = ioAvailable && intervalSeconds > 0 && _previous.ContainsKey(process.Id) && io.ReadBytes >= previous.ReadBytes ? (long)((io.ReadBytes - previous.ReadBytes) / intervalSeconds) : null;
                long? write = ioAvailable && intervalSeconds > 0 && _previous.ContainsKey(process.Id) && io.WriteBytes >= previous.WriteBytes ? (long)((io.WriteBytes - previous.WriteBytes) / intervalSeconds) : null;
                // A failed IO counter read stores no IO baseline, so the next sample's IO rates
                // are null rather than measured from zero.
                current[process.Id] = (cpuSeconds, ioAvailable ? io.ReadBytes : null, ioAvailable ? io.WriteBytes : null);
                sampled.Add(new(
                    process.Id,
                    DiagnosticPrivacy.Text(name, 100),
                    cpu,
                    process.WorkingSet64,
                    process.PrivateMemorySize64,
                    read,
                    write));
            } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) {
                unavailable++;
            }
        }
        // Processes that failed in this capture get no baseline either, so their next rates are
        // null.
        _previous.Clear();
        foreach (var pair in current) _previous[pair.Key] = pair.Value;
        // The top 5 by CPU, top 5 by working set, top 3 by combined IO and up to 12 name matches
        // are merged. DistinctBy keeps the first copy of each id, so a sample lists at most 25
        // processes.
        var selected = sampled
            .OrderByDescending(p => p.CpuPercent ?? 0).Take(5)
            .Concat(sampled.OrderByDescending(p => p.WorkingSetBytes).Take(5))
            .Concat(sampled.OrderByDescending(p => (p.ReadBytesPerSecond ?? 0) + (p.WriteBytesPerSecond ?? 0)).Take(3))
            .Concat(sampled.Where(p => IsRelevant(p.Name)).OrderByDescending(p => p.WorkingSetBytes).Take(12))
            .DistinctBy(p => p.Pid)
            .ToArray();
        return JsonSerializer.SerializeToElement(new {
            eventAtUtc = DateTimeOffset.UtcNow,
            sampleSeconds = Math.Round(intervalSeconds, 3),
            systemProcessorPercent = systemCpu,
            availablePhysicalBytes = memoryValid ? memory.AvailablePhysical : (ulong?)null,
            physicalMemoryBytes = memoryValid ? memory.TotalPhysical : (ulong?)null,
            uiGapMs = Math.Max(0, now - Interlocked.Read(ref _lastUiPulse)),
            counters = counters.Read(),
            processes = selected,
            protectedProcessesUnavailable = unavailable,
            collectionMilliseconds = timer.ElapsedMilliseconds
        }, Options);
    }
    /// <summary>
    /// The first two names match as case-insensitive substrings; the rest must equal the whole
    /// process name exactly, case included.
    /// </summary>
    private static bool IsRelevant(string name) => name.Contains("vallalio", StringComparison.OrdinalIgnoreCase) || name.Contains("pibox", StringComparison.OrdinalIgnoreCase)
        || name is "openvpn" or "sing-box" or "avp" or "MsMpEng" or "msedgewebview2" or "dwm";
    /// <summary>
    /// Wraps one PDH query whose counters are added once and then collected on every Read.
    /// </summary>
    private sealed class NativeCounters : IDisposable {
        private IntPtr _query;
        private readonly Dictionary<string, (IntPtr Counter, uint Status)> _counters = new();
        public NativeCounters() {
            // If the query fails to open, _query stays zero and no counters are added, so Read
            // returns collectStatus 1 with an empty map.
            if (PdhOpenQuery(null, IntPtr.Zero, out _query) != 0) return;
            foreach (var (key, path) in new[] {
                ("processorFrequencyMHz", @"\Processor Information(_Total)\Processor Frequency"),
                ("processorMaxFrequencyPercent", @"\Processor Information(_Total)\% of Maximum Frequency"),
                ("dpcPercent", @"\Processor(_Total)\% DPC Time"),
                ("interruptPercent", @"\Processor(_Total)\% Interrupt Time"),
                ("diskQueue", @"\PhysicalDisk(_Total)\Current Disk Queue Length"),
                ("diskReadSeconds", @"\PhysicalDisk(_Total)\Avg. Disk sec/Read"),
                ("diskWriteSeconds", @"\PhysicalDisk(_Total)\Avg. Disk sec/Write"),
                ("pagesInputPerSecond", @"\Memory\Pages Input/sec")
            }) {
                var status = PdhAddEnglishCounter(_query, path, IntPtr.Zero, out var counter);
                // The add status is kept so a counter that failed to open reports that status
                // instead of a value.
                _counters[key] = (counter, status);
            }
            // An initial collect primes rate counters, which need two collections before they can
            // produce a value.
            PdhCollectQueryData(_query);
        }
        public object Read() {
            var values = new Dictionary<string, object?>();
            var collect = _query == IntPtr.Zero ? 1u : PdhCollectQueryData(_query);
            foreach (var (key, (counter, opening)) in _counters) {
                var value = default(CounterValue);
                // Status precedence is the open failure first, then the collect failure, then the
                // formatting result.
                var status = opening != 0 ? opening : collect != 0 ? collect : PdhGetFormattedCounterValue(counter, 0x200, out _, out value);
                // The value is null when any status is nonzero, the counter status is above 1, or
                // the number is not finite.
                values[key] = new { value = status != 0 || value.Status > 1 || !double.IsFinite(value.Value) ? (double?)null : Math.Round(value.Value, 6), status = status != 0 ? status : value.Status > 1 ? value.Status : 0u };
            }
            return new { collectStatus = collect, counters = values };
        }
        public void Dispose() { if (_query != IntPtr.Zero) PdhCloseQuery(_query); }
    }
    /// <summary>
    /// Dispose does not wait for the worker; the token source is disposed only after the worker
    /// task completes.
    /// </summary>
    public void Dispose() {
        _shutdown.Cancel();
        _worker.ContinueWith(_ => _shutdown.Dispose(), TaskScheduler.Default);
    }
    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
    [StructLayout(LayoutKind.Sequential)] private struct MemoryStatus { public uint Length, Load; public ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual; }
    [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MemoryStatus memory);
    [StructLayout(LayoutKind.Sequential)] private struct IoCounters { public long ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; }
    [DllImport("kernel32.dll")] private static extern bool GetProcessIoCounters(IntPtr process, out IoCounters counters);
    /// <summary>
    /// The double sits at offset 8 after the 4-byte status and its padding, as the native layout
    /// expects.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)] private struct CounterValue { [FieldOffset(0)] public uint Status; [FieldOffset(8)] public double Value; }
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhOpenQuery(string? source, IntPtr user, out IntPtr query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhAddEnglishCounter(IntPtr query, string path, IntPtr user, out IntPtr counter);
    [DllImport("pdh.dll")] private static extern uint PdhCollectQueryData(IntPtr query);
    [DllImport("pdh.dll")] private static extern uint PdhGetFormattedCounterValue(IntPtr counter, uint format, out uint type, out CounterValue value);
    [DllImport("pdh.dll")] private static extern uint PdhCloseQuery(IntPtr query);
}
