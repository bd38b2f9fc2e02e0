using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace IxviVex.Commands.Views;

public partial class AIChatWindow : Window
{
    // Opening again reveals this existing instance instead of a duplicate window.
    private static AIChatWindow _fullScreenWindow;
    // HWND of Revit; when set, the window is owned by it so it stays above Revit
    // and minimizes together with it.
    private static nint _revitWindowHandle;

    public AIChatWindow()
    {
        InitializeComponent();
        ChatView.SetPoppedOutMode(this);
        // Closing the window cancels any pending chat request.
        Closing += (_, _) => ChatView.CancelPendingRequest();
    }

    internal static void SetRevitOwner(nint ownerHandle)
    {
        _revitWindowHandle = ownerHandle;
    }

    public static void OpenFullScreen()
    {
        // A closed window cannot be shown again, so an instance is reused only while it is still
        // loaded; otherwise a new one is built.
        if (_fullScreenWindow is { IsLoaded: true } window)
        {
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
            return;
        }

        // Keep the launch size predictable and centered in the work area.
        var screenWidth = SystemParameters.WorkArea.Width;
        var screenHeight = SystemParameters.WorkArea.Height;
        var width = Math.Max(520, Math.Round(screenWidth * 0.50));
        // For example, a 1920×1040 work area gives width 960 and height 820 (the 915 that 88%
        // would give is capped), placed 480 from the left and 110 from the top.
        var height = Math.Min(820, Math.Round(screenHeight * 0.88));

        var fullScreenWindow = new AIChatWindow
        {
            WindowState = WindowState.Normal,
            Width = width,
            Height = height,
            Left = Math.Round(SystemParameters.WorkArea.Left + (screenWidth - width) / 2),
            Top = Math.Round(SystemParameters.WorkArea.Top + (screenHeight - height) / 2),
        };

        // Owning it from the Revit main window keeps it above Revit.
        if (_revitWindowHandle != IntPtr.Zero)
            new WindowInteropHelper(fullScreenWindow).Owner = _revitWindowHandle;

        _fullScreenWindow = fullScreenWindow;
        // Clearing the reference on close makes the next call build a fresh window.
        fullScreenWindow.Closed += (_, _) => _fullScreenWindow = null;
        fullScreenWindow.Show();
    }
}
