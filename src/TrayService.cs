/*
 * Puts an icon in the Windows notification area that reaches the dashboard window, a flyout panel
 * and the mini chat controls of the running App. A left click opens a flyout and a double click
 * restores the dashboard. A context menu sends its other items to App methods. A timer redraws the
 * icon every five seconds until the service is disposed.
 */
namespace Evtavel.CommandCenter;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;

public sealed class TrayService : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly MainWindow _dashboard;
    /// <summary>
    /// Drives the periodic icon redraw set up in the constructor.
    /// </summary>
    private readonly DispatcherTimer _repairTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    public TrayService(MainWindow dashboard)
    {
        _dashboard = dashboard;
        _icon = new NotifyIcon
        {
            Icon = CreateIcon(),
            Visible = true,
            Text = "EVTAVEL TRAY " + AppVersion.Display
        };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowFlyout(); };
        _icon.DoubleClick += (_, _) => ShowDashboard();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Dashboard", null, (_, _) => ShowDashboard());
        menu.Items.Add("Show Flyout", null, (_, _) => ShowFlyout());
        menu.Items.Add("Open MiNiCHAT", null, (_, _) => ((App)System.Windows.Application.Current).ShowMiniChat(false));
        menu.Items.Add("Minimize MiNiCHAT", null, (_, _) => ((App)System.Windows.Application.Current).HideMiniChat());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit EVTAVEL", null, (_, _) => ((App)System.Windows.Application.Current).ExitApplication());
        _icon.ContextMenuStrip = menu;

        _repairTimer.Tick += (_, _) =>
        {
            // Every tick hides the icon, swaps in a freshly drawn one, shows it again and frees the old one.
            Icon old = _icon.Icon;
            _icon.Visible = false;
            _icon.Icon = CreateIcon();
            _icon.Visible = true;
            DestroyIcon(old.Handle);
            old.Dispose();
        };
        _repairTimer.Start();
    }

    /// <summary>
    /// Each call builds a new flyout placed just above and left of the cursor, clamped to stay 4
    /// units inside the screen's working area.
    /// </summary>
    private void ShowFlyout()
    {
        var flyout = new FlyoutWindow(_dashboard.DataService);
        var point = System.Windows.Forms.Cursor.Position;
        flyout.WindowStartupLocation = WindowStartupLocation.Manual;
        // Shown first, so SizeToContent has given the flyout its actual size before it is placed.
        flyout.Show();
        var area = System.Windows.Forms.Screen.FromPoint(point).WorkingArea;
        flyout.Left = Math.Max(area.Left + 4, Math.Min(point.X - flyout.ActualWidth + 12, area.Right - flyout.ActualWidth - 4));
        // Example: cursor Y 1050, height 400, area bottom 1040 gives Min(638, 636), so Top is 636.
        flyout.Top = Math.Max(area.Top + 4, Math.Min(point.Y - flyout.ActualHeight - 12, area.Bottom - flyout.ActualHeight - 4));
        flyout.Activate();
    }

    private void ShowDashboard()
    {
        // Restores a minimized window before activating it, so a hidden or minimized dashboard
        // comes to the front.
        _dashboard.Show(); _dashboard.WindowState = WindowState.Normal; _dashboard.Activate();
    }

    /// <summary>
    /// Draws a 32 by 32 dark square with an A-like mark of one magenta and two cyan strokes.
    /// </summary>
    private static Icon CreateIcon()
    {
        using var bitmap = new Bitmap(32, 32);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.Clear(Color.FromArgb(10, 11, 18));
        using var magenta = new Pen(Color.Magenta, 3);
        using var cyan = new Pen(Color.Cyan, 3);
        graphics.DrawLine(magenta, 7, 24, 16, 7);
        graphics.DrawLine(cyan, 16, 7, 25, 24);
        graphics.DrawLine(cyan, 11, 17, 21, 17);
        return Icon.FromHandle(bitmap.GetHicon());
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    public void Dispose()
    {
        // Stops the timer first so no tick touches the icon after it is disposed.
        _repairTimer.Stop();
        _icon.Visible = false;
        _icon.Dispose();
    }
}
