/*
 * Samples the machine's figures for the dashboard and the flyout: system CPU use since the previous
 * sample, physical memory in use and in all, and the byte rates of each network interface since the
 * previous sample.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Evtavel.CommandCenter;

/// <summary>
/// Rates are kilobytes per second (bytes / 1024 / seconds). Status is the name of the interface's
/// OperationalStatus.
/// </summary>
public sealed record NetworkSample(string Name, double DownloadKbps, double UploadKbps, string Status);
public sealed record TelemetrySnapshot(double CpuPercent, double UsedMemoryGb, double TotalMemoryGb, IReadOnlyList<NetworkSample> Networks);

public sealed class TelemetryService
{
    private const double Gb = 1024d * 1024 * 1024;
    /// <summary>
    /// Keeps the last byte counters per interface Id. The dictionary is also the lock, so
    /// concurrent Sample calls run one at a time.
    /// </summary>
    private readonly Dictionary<string, (long Received, long Sent)> _bytes = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Starts at construction, so the first Sample measures CPU since the service was created.
    /// </summary>
    private (long Idle, long Total) _cpu = ReadCpuTimes();
    private double _lastSeconds;

    public TelemetrySnapshot Sample()
    {
        lock (_bytes)
        {
            // Seconds since the previous Sample, at least 1 ms, so the rate divisions never divide
            // by zero.
            double seconds = _clock.Elapsed.TotalSeconds, elapsed = Math.Max(seconds - _lastSeconds, 0.001);
            _lastSeconds = seconds;

            (long idle, long total) = ReadCpuTimes();
            // Busy time is the growth in total minus the growth in idle. For example, total +1000
            // and idle +750 gives busy 250, which is 25%.
            long busy = (total - _cpu.Total) - (idle - _cpu.Idle), span = total - _cpu.Total;
            _cpu = (idle, total);
            // When the counters have not moved, the span is zero and the result is 0 instead of a
            // division by zero.
            double cpu = span > 0 ? Math.Clamp(100d * busy / span, 0, 100) : 0;

            // GlobalMemoryStatusEx needs Length set to the struct size before the call.
            var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            GlobalMemoryStatusEx(ref status);

            var networks = new List<NetworkSample>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceStatistics stats = nic.GetIPStatistics();
                (long received, long sent) = (stats.BytesReceived, stats.BytesSent);
                (long Received, long Sent) before = _bytes.TryGetValue(nic.Id, out var last) ? last : (received, sent);
                // An interface seen for the first time gets its current counters as the baseline,
                // so its first rates are 0. The stored values become the next baseline.
                _bytes[nic.Id] = (received, sent);
                networks.Add(new(nic.Name, (received - before.Received) / 1024d / elapsed, (sent - before.Sent) / 1024d / elapsed, nic.OperationalStatus.ToString()));
            }

            // Used memory is total minus available physical memory, divided by 2^30.
            return new(cpu, (status.TotalPhys - status.AvailPhys) / Gb, status.TotalPhys / Gb, networks);
        }
    }

    /// <summary>
    /// Kernel time includes idle time, so the total is kernel plus user.
    /// </summary>
    private static (long Idle, long Total) ReadCpuTimes()
    {
        GetSystemTimes(out long idle, out long kernel, out long user);
        return (idle, kernel + user);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus buffer);

    /// <summary>
    /// Sequential layout keeps the declared field order and widths when the struct is marshalled to
    /// the native call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }
}
