/*
 * Registers two last-resort exception handlers at startup that append UI-thread and
 * AppDomain-level crashes, with a timestamp, to launcher_error.log in the current working
 * directory.
 */
using System;
using System.Windows;

namespace NeoLauncher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Write failures are swallowed so a crash handler cannot raise a second exception;
        // args.Handled stays false, so WPF still treats the exception as unhandled after logging.
        DispatcherUnhandledException += (s, args) => {
            try {
                System.IO.File.AppendAllText("launcher_error.log", $"[{DateTime.Now}] Dispatcher Error: {args.Exception}\n");
            } catch { }
        };
        AppDomain.CurrentDomain.UnhandledException += (s, args) => {
            try {
                System.IO.File.AppendAllText("launcher_error.log", $"[{DateTime.Now}] Domain Error: {args.ExceptionObject}\n");
            } catch { }
        };
    }
}
