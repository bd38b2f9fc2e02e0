using System.Diagnostics;
using System.IO;

namespace IxviVex.Commands.Services
{
    public static class ExternalAppLauncher
    {
        /// <summary>
        /// Starts an executable or a shortcut through the shell, as a double-click would. A missing
        /// file throws FileNotFoundException here, so the caller reports it the same way on every OS.
        /// </summary>
        public static void Launch(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("The app was not found.", path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
    }
}
