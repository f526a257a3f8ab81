/*
 * Window chores the views share: backdrop, custom title bar, icon, size and placement. Sizes are
 * given in effective pixels and scaled here, because AppWindow works in physical pixels.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace Garrinia.App.Services;

public static class WindowHelper
{
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    /// <summary>
    /// Mica for ordinary windows, acrylic for the flyout that floats over other apps. Where the
    /// system has no such backdrop (e.g. Windows 10 for Mica) the root gets the solid window brush,
    /// so the content never sits on a black window.
    /// </summary>
    public static void ApplyBackdrop(Window window, FrameworkElement root, bool acrylic)
    {
        var supported = acrylic
            ? Microsoft.UI.Composition.SystemBackdrops.DesktopAcrylicController.IsSupported()
            : Microsoft.UI.Composition.SystemBackdrops.MicaController.IsSupported();
        if (supported)
            window.SystemBackdrop = acrylic ? new DesktopAcrylicBackdrop() : new MicaBackdrop();
        else if (root is Panel panel)
            panel.Background = (Brush)Application.Current.Resources["SolidBackgroundFillColorBaseBrush"];
    }

    /// <summary>
    /// Draws the window's content under the title bar and makes titleBar the drag area. The caption
    /// buttons keep a transparent background and follow root's theme, so they stay readable in
    /// light and dark mode.
    /// </summary>
    public static void UseCustomTitleBar(Window window, Grid titleBar, FrameworkElement root)
    {
        window.ExtendsContentIntoTitleBar = true;
        window.SetTitleBar(titleBar);
        // The bar's whole rectangle is drag area and its right end lies under the caption buttons.
        var padding = titleBar.Padding;
        titleBar.SizeChanged += (_, _) => FitTitleBar(window, titleBar, padding);
        var bar = window.AppWindow.TitleBar;
        bar.ButtonBackgroundColor = Colors.Transparent;
        bar.ButtonInactiveBackgroundColor = Colors.Transparent;
        void Theme() => bar.ButtonForegroundColor = root.ActualTheme == ElementTheme.Dark ? Colors.White : Colors.Black;
        root.ActualThemeChanged += (_, _) => Theme();
        Theme();
    }

    /// <summary>
    /// The bar's content stops short of the caption buttons, and the rectangles of the buttons in
    /// it, in physical pixels, take clicks again.
    /// </summary>
    private static void FitTitleBar(Window window, Grid titleBar, Thickness padding)
    {
        var scale = Scale(window);
        titleBar.Padding = padding with { Right = padding.Right + window.AppWindow.TitleBar.RightInset / scale };
        titleBar.UpdateLayout();
        var rects = titleBar.Children.OfType<ButtonBase>()
            .Select(b => b.TransformToVisual(null).TransformBounds(new Windows.Foundation.Rect(0, 0, b.ActualWidth, b.ActualHeight)))
            .Select(r => new RectInt32((int)(r.X * scale), (int)(r.Y * scale), (int)(r.Width * scale), (int)(r.Height * scale)))
            .ToArray();
        InputNonClientPointerSource.GetForWindowId(window.AppWindow.Id).SetRegionRects(NonClientRegionKind.Passthrough, rects);
    }

    public static void SetIcon(Window window) =>
        window.AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Garrinia.ico"));

    public static void Resize(Window window, int width, int height)
    {
        var scale = Scale(window);
        window.AppWindow.Resize(new SizeInt32((int)(width * scale), (int)(height * scale)));
    }

    public static void CenterOnScreen(Window window)
    {
        var area = WorkArea(window, DisplayAreaFallback.Nearest);
        var size = window.AppWindow.Size;
        window.AppWindow.Move(new PointInt32(area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2));
    }

    /// <summary>
    /// Puts the window in the bottom-right corner of the primary work area, where the tray icon
    /// sits with a bottom taskbar, leaving a small gap to the taskbar and screen edge.
    /// </summary>
    public static void MoveNearTray(Window window)
    {
        var area = WorkArea(window, DisplayAreaFallback.Primary);
        var size = window.AppWindow.Size;
        var gap = (int)(12 * Scale(window));
        window.AppWindow.Move(new PointInt32(area.X + area.Width - size.Width - gap, area.Y + area.Height - size.Height - gap));
    }

    public static void BringToFront(Window window)
    {
        window.AppWindow.Show();
        window.Activate();
    }

    /// <summary>Physical pixels per effective pixel at the window's DPI.</summary>
    private static double Scale(Window window) =>
        GetDpiForWindow(Win32Interop.GetWindowFromWindowId(window.AppWindow.Id)) / 96.0;

    private static RectInt32 WorkArea(Window window, DisplayAreaFallback fallback) =>
        DisplayArea.GetFromWindowId(window.AppWindow.Id, fallback).WorkArea;
}
