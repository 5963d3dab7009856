using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace NfsmwLauncher;

public partial class App : Application
{
    // Auto-play (`--play`) returns to the desktop when the game closes rather than
    // showing the launcher. Holding Shift at launch opens the launcher instead.
    protected override void OnStartup(StartupEventArgs e)
    {
        var auto = e.Args.Any(a => a.Equals("--play", StringComparison.OrdinalIgnoreCase));
        var bypass = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

        // TryStartGame runs only for --play without Shift; if it returns false, startup falls
        // through to the launcher window.
        if (auto && !bypass && TryStartGame())
        {
            Shutdown();
            return;
        }

        base.OnStartup(e);
        new MainWindow().Show();
    }

    // Refresh the account sign-in once up front and store it; a signed-out account
    // opens the launcher instead of starting the game.
    static bool TryStartGame()
    {
        var settings = LauncherSettings.Load();
        if (!File.Exists(LauncherSettings.GameExe)) return false;

        OnlineIdentity? identity = null;
        if (settings.PlayOnline && !string.IsNullOrEmpty(settings.AccountToken))
        {
            try
            {
                // Runs on the thread pool so the blocking wait has no UI synchronization context
                // to deadlock on.
                identity = Task.Run(() => OnlineAccount.Refresh(settings.AccountToken)).GetAwaiter().GetResult();
                settings.SetAccount(identity);
                // A failed save still starts the game; other refresh errors start it offline.
                try { settings.Save(); } catch { }
            }
            catch (OnlineLoginException ex) when (ex.SignedOut) { return false; }
            catch { identity = null; }
        }

        try
        {
            using var process = Process.Start(settings.StartInfo(identity));
            process?.WaitForExit();
            return true;
        }
        catch { return false; }
    }
}
