/*
 * Starts the program: builds the main window and a notification-area icon with Open and Quit
 * items, then keeps the icon's tooltip and coloured dot in step with the window's status line.
 * Each TrayState event makes ShowState read StatusText and StatusDot again and swap the icon. The
 * icon is disposed on exit.
 */
using System.Windows;
using System.Windows.Media;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace WelleTro;

/// <summary>The start: the main window, and the tray icon it closes to.</summary>
public partial class App : Application
{
    /// <summary>
    /// One icon per colour seen, so a colour shown again reuses its icon instead of being drawn
    /// anew.
    /// </summary>
    private readonly Dictionary<Color, Drawing.Icon> _dots = new();
    private Forms.NotifyIcon? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowWindow(window));
        menu.Items.Add("Quit", null, (_, _) => window.QuitForReal());
        _tray = new Forms.NotifyIcon { ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => ShowWindow(window);

        // The tray says what the header says: its words, and a dot in its colour.
        window.TrayState += _ => ShowState(window);
        ShowState(window);
        window.Show();
    }

    private static void ShowWindow(Window window)
    {
        window.Show();
        // Show alone leaves a minimized window minimized; restoring it first lets Activate bring
        // it forward.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private void ShowState(MainWindow window)
    {
        _tray!.Text = "WelleTro - " + window.StatusText.Text;
        // A fill that is not a solid colour brush, or no fill, gives a gray dot.
        var color = (window.StatusDot.Fill as SolidColorBrush)?.Color ?? Colors.Gray;
        if (!_dots.TryGetValue(color, out var icon))
        {
            using var bitmap = new Drawing.Bitmap(16, 16);
            using (var graphics = Drawing.Graphics.FromImage(bitmap))
            using (var brush = new Drawing.SolidBrush(Drawing.Color.FromArgb(color.A, color.R, color.G, color.B)))
            {
                graphics.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.FillEllipse(brush, 2, 2, 12, 12);
            }
            // GetHicon makes a separate Windows icon handle, so the icon outlives the bitmap
            // disposed when this block ends.
            _dots[color] = icon = Drawing.Icon.FromHandle(bitmap.GetHicon());
        }
        _tray.Icon = icon;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        base.OnExit(e);
    }
}
