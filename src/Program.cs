/*
 * Dispatches on the first command-line argument: each recognised verification switch, given enough
 * following arguments, runs its verification and returns, and anything else starts the normal
 * player. Only the player path installs the UI-thread exception handler and wraps startup so
 * failures appear in a message box.
 */
namespace SytaTix;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Length >= 3 && args[0] == "--verify-repeat")
        {
            // Placed at -32000,-32000 with a manual start position and no taskbar button, so the
            // verification form runs without showing on screen.
            Application.Run(new SytaTix.Verification.RepeatVerification(args[1], args[2]) { ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-32000, -32000) });
            return;
        }

        if (args.Length >= 2 && args[0] == "--verify-windows")
        {
            SytaTix.Verification.WindowVerification.Run(args[1]);
            return;
        }

        if (args.Length >= 2 && args[0] == "--verify-interaction")
        {
            SytaTix.Verification.InteractionVerification.Run(args[1]);
            return;
        }

        if (args.Length >= 2 && args[0] == "--verify-layout")
        {
            SytaTix.Verification.LayoutVerification.Run(args[1]);
            return;
        }

        if (args.Length >= 3 && args[0] == "--verify")
        {
            Application.Run(new SytaTix.Verification.PlaybackVerification(args[1], args[2]));
            return;
        }

        // Unhandled UI-thread exceptions show their message here rather than ending the process.
        Application.ThreadException += (_, e) => MessageBox.Show("処理を続けられませんでした。\n\n" + e.Exception.Message, "SytaTix", MessageBoxButtons.OK, MessageBoxIcon.Error);

        try
        {
            var normalized = SytaTix.Hosting.PlayerApplication.NormalizeArguments(args);
            SytaTix.Hosting.PlayerApplication.GrantForegroundToRunningCopy();
            new SytaTix.Hosting.PlayerApplication(null, null, null, true).Run(normalized);
        }
        catch (Exception exception)
        {
            MessageBox.Show("SytaTixを起動できませんでした。\n\n" + exception.Message, "SytaTix", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
