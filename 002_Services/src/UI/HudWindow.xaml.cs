/*
 * Shows a small status overlay beside the mouse pointer, with a spinner while work is running or a
 * glyph otherwise. Present sets the text and style, shows and measures the window, places it
 * inside the pointer's monitor work area, and fades it in; every style except Working schedules
 * its own fade-out. Extended styles applied once the native handle exists keep the window from
 * taking focus, out of the taskbar switcher, topmost and mouse-transparent.
 */
namespace DraveRio.UI;

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DraveRio.Native;

public enum HudStyle { Working, Success, Warning, Info }

public partial class HudWindow : Window
{
    private IntPtr handle;
    private readonly DispatcherTimer hideTimer = new();

    public HudWindow()
    {
        InitializeComponent();
        hideTimer.Tick += (_, _) => Hide();
        // Extended styles need the native handle, which only exists from SourceInitialized on.
        SourceInitialized += (_, _) =>
        {
            handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOPMOST = 0x08;
            long style = Win32.GetWindowLongPtr(handle, GWL_EXSTYLE).ToInt64();
            Win32.SetWindowLongPtr(handle, GWL_EXSTYLE, new IntPtr(style | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT | WS_EX_TOPMOST));
        };
        // The spinner rotates for the window's whole life and is visible only in the Working
        // style.
        SpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever });
    }

    public void Present(string text, HudStyle style)
    {
        Message.Text = text;
        Spinner.Visibility = style == HudStyle.Working ? Visibility.Visible : Visibility.Collapsed;
        Glyph.Visibility = style == HudStyle.Working ? Visibility.Collapsed : Visibility.Visible;
        (Glyph.Text, Glyph.Foreground) = style switch
        {
            HudStyle.Success => ("\uE73E", new SolidColorBrush(Color.FromRgb(0x4a, 0xde, 0x80))),
            HudStyle.Warning => ("\uE7BA", new SolidColorBrush(Color.FromRgb(0xfb, 0xbf, 0x24))),
            _ => ("\uE946", Brushes.White)
        };
        if (!IsVisible) Show();
        // The window is shown and laid out first so ActualWidth and ActualHeight are measured
        // before placement.
        UpdateLayout();
        PlaceNearPointer();
        Pill.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
        // Stopping the timer keeps an earlier message's timeout from hiding this one; Working
        // stays visible until replaced or hidden.
        hideTimer.Stop();
        if (style != HudStyle.Working)
        {
            hideTimer.Interval = TimeSpan.FromSeconds(style switch { HudStyle.Success => 1.8, HudStyle.Info => 3.8, _ => 5.0 });
            hideTimer.Start();
        }
    }

    public new void Hide()
    {
        hideTimer.Stop();
        if (!IsVisible) return;
        var animation = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
        // The opacity check keeps the window if a later Present raised the opacity during the
        // fade.
        animation.Completed += (_, _) => { if (Pill.Opacity < 0.05) base.Hide(); };
        Pill.BeginAnimation(OpacityProperty, animation);
    }

    private void PlaceNearPointer()
    {
        if (handle == IntPtr.Zero || !Win32.GetCursorPos(out Win32.POINT point)) return;
        // Converts DIPs to pixels: at 144 DPI the scale is 1.5, so a pill 200 wide is 300 px.
        double scale = Win32.GetDpiForWindow(handle) / 96.0;
        if (scale <= 0) scale = 1;
        int widthPx = (int)Math.Ceiling(ActualWidth * scale), heightPx = (int)Math.Ceiling(ActualHeight * scale);
        IntPtr monitor = Win32.MonitorFromPoint(point, Win32.MONITOR_DEFAULTTONEAREST);
        var info = new Win32.MONITORINFO { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
        Win32.GetMonitorInfo(monitor, ref info);
        Win32.RECT work = info.rcWork;
        // Aims 4 DIPs right of and 10 DIPs below the pointer. If that runs past the bottom, the
        // pill flips above the pointer, then it is clamped to the left and top of the work area.
        int x = point.X + (int)(4 * scale), y = point.Y + (int)(10 * scale);
        if (x + widthPx > work.Right) x = work.Right - widthPx;
        if (y + heightPx > work.Bottom) y = point.Y - heightPx - (int)(4 * scale);
        x = Math.Max(work.Left, x); y = Math.Max(work.Top, y);
        // SWP_NOSIZE moves the window without resizing it, and SWP_NOACTIVATE keeps focus in the
        // user's app.
        Win32.SetWindowPos(handle, Win32.HWND_TOPMOST, x, y, 0, 0, Win32.SWP_NOACTIVATE | Win32.SWP_SHOWWINDOW | Win32.SWP_NOSIZE);
    }
}
