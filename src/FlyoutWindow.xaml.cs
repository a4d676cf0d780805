/*
 * Small window showing CPU, memory, network throughput and the count of interfaces that are up.
 * Values come from TelemetryService samples, refreshed every two seconds by a DispatcherTimer on
 * the UI thread. A refresh runs on load before the timer starts, so figures appear at once. The
 * timer stops when the window closes.
 */
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Evtavel.CommandCenter;

public partial class FlyoutWindow : Window
{
    private readonly TelemetryService _telemetry;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };

    public FlyoutWindow(TelemetryService telemetry)
    {
        InitializeComponent();
        _telemetry = telemetry;
        _timer.Tick += (_, _) => Refresh();
        Loaded += (_, _) => { Refresh(); _timer.Start(); };
        Closed  += (_, _) => _timer.Stop();
    }

    private void Refresh()
    {
        TelemetrySnapshot s = _telemetry.Sample();
        Cpu.Text = $"CPU   {s.CpuPercent:0}%";
        Ram.Text = $"RAM   {s.UsedMemoryGb:0.0} / {s.TotalMemoryGb:0.0} GB";
        // Throughput is summed across all interfaces.
        Net.Text = $"NET   {s.Networks.Sum(n => n.DownloadKbps):0} KB/s ↓  {s.Networks.Sum(n => n.UploadKbps):0} KB/s ↑";
        // Counts only interfaces whose Status is exactly "Up".
        int up = s.Networks.Count(n => n.Status == "Up");
        Status.Text = $"● {up} NETWORK INTERFACE(S) ONLINE";
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // The flyout closes before the main window is shown.
        Close();
        ((MainWindow)Application.Current.MainWindow!).Show();
    }
}
