using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace Evtavel.CommandCenter;

/// <summary>
/// The dashboard: shows the machine's telemetry every two seconds. Closing it only hides it, so
/// the tray can show it again, unless Exit EVTAVEL was chosen.
/// </summary>
public partial class MainWindow : Window
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };

    public TelemetryService DataService { get; } = new();

    public MainWindow()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => Refresh();
        Loaded += (_, _) => { Refresh(); _timer.Start(); };
        Closed += (_, _) => _timer.Stop();
    }

    private void Refresh()
    {
        TelemetrySnapshot s = DataService.Sample();
        Cpu.Text = $"CPU   {s.CpuPercent:0}%";
        Ram.Text = $"RAM   {s.UsedMemoryGb:0.0} / {s.TotalMemoryGb:0.0} GB";
        Networks.Text = string.Join(Environment.NewLine, s.Networks.Select(n => $"{n.Name}   {n.Status}   {n.DownloadKbps:0} KB/s ↓  {n.UploadKbps:0} KB/s ↑"));
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!((App)Application.Current).IsExitRequested) { e.Cancel = true; Hide(); }
        base.OnClosing(e);
    }
}
