using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace IxviVex.Commands.Views;

public partial class AIChatWindow : Window
{
    // Opening again reveals this existing instance instead of a duplicate window.
    private static AIChatWindow _poppedOutWindow;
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

    public static void OpenPoppedOut()
    {
        // A closed window cannot be shown again, so an instance is reused only while it is still
        // loaded; otherwise a new one is built.
        if (_poppedOutWindow is { IsLoaded: true } window)
        {
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
            return;
        }

        // Keep the launch size predictable and centered in the work area.
        var workAreaWidth = SystemParameters.WorkArea.Width;
        var workAreaHeight = SystemParameters.WorkArea.Height;
        var width = Math.Max(520, Math.Round(workAreaWidth * 0.50));
        // For example, a 1920×1040 work area gives width 960 and height 820 (the 915 that 88%
        // would give is capped), placed 480 from the left and 110 from the top.
        var height = Math.Min(820, Math.Round(workAreaHeight * 0.88));

        var newWindow = new AIChatWindow
        {
            WindowState = WindowState.Normal,
            Width = width,
            Height = height,
            Left = Math.Round(SystemParameters.WorkArea.Left + (workAreaWidth - width) / 2),
            Top = Math.Round(SystemParameters.WorkArea.Top + (workAreaHeight - height) / 2),
        };

        // Owning it from the Revit main window keeps it above Revit.
        if (_revitWindowHandle != IntPtr.Zero)
            new WindowInteropHelper(newWindow).Owner = _revitWindowHandle;

        _poppedOutWindow = newWindow;
        // Clearing the reference on close makes the next call build a fresh window.
        newWindow.Closed += (_, _) => _poppedOutWindow = null;
        newWindow.Show();
    }
}
