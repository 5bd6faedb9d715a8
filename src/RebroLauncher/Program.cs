/*
 * Entry point that loads settings and then takes one of two paths. A first argument accepted by
 * LoginOptionArgs.IsTarget selects a scripted check or login with no dialog, and the resulting
 * status code becomes the process exit code. Any other invocation runs the interactive login and,
 * if it succeeds, starts the executable returned by GetRebroExePath with the same arguments.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using LicenseManager;

namespace RebroLauncher
{
    public static class Program
    {
        // 新旧のRebroLauncherが引数を受け渡す名前付きパイプ
        private const string PipeName = "RebroLauncher";

        [STAThread]
        public static int Main(string[] args)
        {
            var settings = new Settings();
            settings.Load();

            // /CHECK <ID> <Password>、/LOGIN <ID> <Password> <SortingNumber>
            if (args.Length > 0 && LoginOptionArgs.IsTarget(args[0]))
            {
                var loginOptionArgs = new LoginOptionArgs();
                // Method keeps its default unless the first argument, with leading slashes
                // removed, equals LOGIN in any case, so /CHECK needs no assignment here.
                if (args[0].TrimStart('/').Equals("LOGIN", StringComparison.OrdinalIgnoreCase))
                    loginOptionArgs.Method = LoginOptionArgs.MethodType.LOGIN;
                // ElementAtOrDefault gives null for absent positions, so short argument lists
                // reach Validate instead of throwing.
                loginOptionArgs.ID = args.ElementAtOrDefault(1);
                loginOptionArgs.Password = args.ElementAtOrDefault(2);
                loginOptionArgs.SortingNumber = args.ElementAtOrDefault(3);
                if (!loginOptionArgs.Validate())
                    return ResponseStatus.GetStatusCode(ResponseStatus.StatusType.Invalid);

                var status = LoginOptionUtility.AuthWithoutDialog(settings, loginOptionArgs);
                // Only a successful LOGIN starts the program; CHECK only reports its status.
                if (status.Status == ResponseStatus.StatusType.Success && loginOptionArgs.Method == LoginOptionArgs.MethodType.LOGIN)
                {
                    // 外部ツールから起動されたときは、ログイン画面を出している元の RebroLauncher の引数を引き継ぐ
                    string oldArgs = "";
                    LoginOptionUtility.GetArgsFromOldProcess(ref oldArgs, PipeName);
                    StartRebro(settings, oldArgs);
                }
                return status.GetStatusCode();
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Arguments containing a space are wrapped in quotes so they split the same way when
            // passed on; for example My File.txt becomes "My File.txt".
            var arguments = string.Join(" ", args.Select(arg => arg.Contains(" ") ? "\"" + arg + "\"" : arg));
            if (LoginOptionUtility.Login(settings, arguments, PipeName))
                StartRebro(settings, arguments);
            // The exit code is 0 whether or not the interactive login succeeded.
            return 0;
        }

        private static unsafe void StartRebro(Settings settings, string arguments)
        {
            string exePath = null;
            int fid;
            // The call fills exePath by reference and writes through the pointer to fid, which is
            // why the method is unsafe.
            settings.GetRebroExePath(false, ref exePath, &fid);
            Process.Start(exePath, arguments);
        }
    }
}
