/*
 * Sizes and centres a WPF window on a preferred display, and defines a checkbox that toggles only
 * between checked and unchecked.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;

namespace RENLAVO.Backup.App;

internal static class DisplayPlacement
{
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int cx, int cy, uint flags);

    public static void Place(Window window, bool maximize = true)
    {
        // Prefers the first screen whose bounds are exactly 1920×1080, falling back to the primary
        // screen and then to the first screen.
        var match = System.Windows.Forms.Screen.AllScreens
                          .FirstOrDefault(s => s.Bounds.Width == 1920 && s.Bounds.Height == 1080);
        var display = match
                      ?? System.Windows.Forms.Screen.PrimaryScreen ?? System.Windows.Forms.Screen.AllScreens[0];
        var area = display.WorkingArea;
        const uint noZOrderOrActivation = 0x0014;
        // The window is capped at 1920×1080 and centred in the working area; a 2560×1400 area at
        // 0,0 gives 1920×1080 at (320, 160).
        int width = Math.Min(1920, area.Width);
        int height = Math.Min(1080, area.Height);
        SetWindowPos(new WindowInteropHelper(window).Handle, 0,
            area.Left + (area.Width - width) / 2, area.Top + (area.Height - height) / 2, width, height, noZOrderOrActivation);
        if (maximize && match != null) window.WindowState = WindowState.Maximized;
    }
}

internal sealed class FolderSelectionCheckBox : CheckBox
{
    /// <summary>
    /// A null IsChecked counts as false, so toggling alternates true and false and never enters the
    /// indeterminate state.
    /// </summary>
    protected override void OnToggle() => SetCurrentValue(IsCheckedProperty, !IsChecked.GetValueOrDefault());
}
