/*
 * Starts the trainer desktop app. Demo mode is on when the executable's friendly name contains
 * "demo" or a --demo argument is given, and an absolute http or https argument becomes the start
 * URL. A named mutex makes a second copy show a notice and exit, so only the first instance runs
 * the TrainerWindow message loop.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        bool demo = AppDomain.CurrentDomain.FriendlyName.IndexOf("demo", StringComparison.OrdinalIgnoreCase) >= 0;
        string startUrl = null;

        foreach (string arg in args)
        {
            if (string.Equals(arg, "--demo", StringComparison.OrdinalIgnoreCase))
            {
                demo = true;
            }
            else
            {
                Uri uri;
                if (Uri.TryCreate(arg, UriKind.Absolute, out uri) &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    // Each valid web argument overwrites the last, so the final one wins; other
                    // arguments are ignored.
                    startUrl = uri.AbsoluteUri;
                }
            }
        }

        bool createdNew;
        // The Local prefix scopes the mutex name to the current user session.
        var singleInstance = new Mutex(true, "Local\\LMUTrainerDesktopApp", out createdNew);

        try
        {
            if (!createdNew)
            {
                MessageBox.Show("LMU Trainer is already running.", "LMU Trainer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TrainerWindow(startUrl, demo));
            // Keeps the mutex reachable until the window closes, so collection cannot release it
            // early.
            GC.KeepAlive(singleInstance);
        }
        finally
        {
            singleInstance.Dispose();
        }
    }
}
