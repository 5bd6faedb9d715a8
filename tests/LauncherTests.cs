using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using LicenseManager;
using Xunit;

namespace RebroLauncher.Tests
{
    /// <summary>
    /// 各テストは一時フォルダを HOME / XDG_DATA_HOME とし、ログインサーバーの代役 (ユーザー user1 / pass1) を立てる
    /// </summary>
    public class LauncherTests : IDisposable
    {
        private readonly string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly int port = FreePort();
        private readonly List<string> messages = new List<string>();
        private readonly List<Form> forms = new List<Form>();
        private HttpListener server;

        public LauncherTests()
        {
            Directory.CreateDirectory(home + "/.local/share");
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home + "/.local/share");
            File.WriteAllText(home + "/users.txt", "user1 pass1\n");
            StartServer();
        }

        public void Dispose()
        {
            // 閉じたダイアログのウィンドウを X サーバーからも消し、別プロセスのウィンドウへの操作を妨げない
            forms.ForEach(form => form.Dispose());
            Application.DoEvents();
            server.Stop();
            Directory.Delete(home, true);
        }

        [Fact]
        public void FirstStartAsksForServerThenLogsIn()
        {
            var settings = new Settings();
            Operate(On<LoginServerDialog>(dialog => dialog.cancelButton.PerformClick()));
            Assert.False(LoginOptionUtility.Login(settings, "", "pipe"));

            Operate(
                On<LoginServerDialog>(dialog =>
                {
                    dialog.serverTextBox.Text = "127.0.0.1";
                    dialog.portNumericUpDown.Value = port;
                    dialog.useSslCheckBox.Checked = false;
                    dialog.okButton.PerformClick();
                }),
                On<LoginDialog>(dialog => dialog.serverButton.PerformClick()),
                On<LoginServerDialog>(dialog => dialog.okButton.PerformClick()),
                LogIn("pass1"));
            Assert.True(LoginOptionUtility.Login(settings, "", "pipe"));

            settings = new Settings();
            settings.Load();
            Assert.Equal(new object[] { "127.0.0.1", port, false, "user1", "" }, new object[] { settings.LoginServer, settings.LoginPort, settings.LoginUseSsl, settings.AuthenticatedUserID, settings.LoginPassword });
        }

        [Fact]
        public void InteractiveStartRunsRebroWithTheArguments()
        {
            Configure(s =>
            {
                s.LoginUserID = "user1";
                s.LoginPassword = "pass1";
                s.LoginSavePassword = true;
            });
            Assert.Equal(Tuple.Create(0, "Rebro.exe drawing.reb"), Launch("drawing.reb", "mousemove --window %1 10 10 click 1"));
        }

        [Fact]
        public void LoginDialogChecksTheAccountOnTheServer()
        {
            // 間違ったパスワードは Message03、サーバーが応答しなければ Message01 を出し、ダイアログは閉じない
            Operate(LogIn("wrong"), Message(), LogIn("pass1"));
            Assert.Equal(DialogResult.OK, new LoginDialog("127.0.0.1", port, false, null, "", "", "pipe").ShowDialog());

            server.Stop();
            Operate(LogIn("pass1"), Message(), On<LoginDialog>(dialog => dialog.cancelButton.PerformClick()));
            Assert.Equal(DialogResult.Cancel, new LoginDialog("127.0.0.1", port, false, null, "", "", "pipe").ShowDialog());
            Assert.Equal(new[] { LanguageText.LoginOption.Message03, LanguageText.LoginOption.Message01 }, messages);
        }

        [Fact]
        public void ExternalLoginToolHandsTheArgumentsToTheNewProcess()
        {
            // 元のプロセスは Ignore で終わって Rebro を起動せず、新しい /LOGIN のプロセスが元の引数で Rebro を起動する
            Configure(s => s.ExternalAuthExecutablePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExternalLogin.exe"));
            Environment.SetEnvironmentVariable("EXTERNAL_LOGIN_ACCOUNT", "user1 pass1 7");
            Assert.Equal(Tuple.Create(0, "Rebro.exe drawing.reb"), Launch("drawing.reb", "mousemove --window %1 -- -20 -30 click 1"));

            // ツールを起動できなければ Message04 を出してダイアログに留まる
            Operate(On<LoginDialog>(dialog => dialog.externalAuthButton.PerformClick()), Message(), On<LoginDialog>(dialog => dialog.cancelButton.PerformClick()));
            Assert.Equal(DialogResult.Cancel, new LoginDialog("127.0.0.1", port, false, null, home + "/none.exe", "drawing.reb", "pipe").ShowDialog());
            Assert.Equal(new[] { LanguageText.LoginOption.Message04 }, messages);
        }

        [Fact]
        public void SamlLoginTakesTheUserFromThePage()
        {
            StartServer("Saml2");
            var settings = Configure(s => { });
            Operate(On<SamlLoginDialog>(dialog => ((JavaScriptObject)dialog.webBrowser.ObjectForScripting).OnError("denied")), Message());
            Assert.False(LoginOptionUtility.Login(settings, "", "pipe"));
            Assert.Equal(new[] { LanguageText.LoginOption.Message02 }, messages);

            Operate(On<SamlLoginDialog>(dialog => ((JavaScriptObject)dialog.webBrowser.ObjectForScripting).OnSuccess("user2")));
            Assert.True(LoginOptionUtility.Login(settings, "", "pipe"));
            Assert.Equal("user2", settings.AuthenticatedUserID);
        }

        [Fact]
        public void SubLoginServerIsAskedWhenTheMainServerDoesNotAnswer()
        {
            var settings = Configure(s =>
            {
                s.LoginPort = FreePort();
                s.SubLoginServer = "127.0.0.1";
                s.SubLoginPort = port;
                s.SubLoginUseSsl = false;
            });
            var login = new LoginOptionArgs { Method = LoginOptionArgs.MethodType.LOGIN, ID = "user1", Password = "pass1", SortingNumber = "7" };
            Assert.Equal(ResponseStatus.StatusType.Success, LoginOptionUtility.AuthWithoutDialog(settings, login).Status);
            Assert.Equal("user1", settings.AuthenticatedUserID);
            Operate(LogIn("pass1"));
            Assert.True(LoginOptionUtility.Login(settings, "", "pipe"));

            // 本サーバーで確認できれば、応答しないサブサーバーには問わない
            settings.LoginPort = port;
            settings.SubLoginPort = FreePort();
            var check = new LoginOptionArgs { ID = "user1", Password = "pass1" };
            Assert.Equal(ResponseStatus.StatusType.Success, LoginOptionUtility.AuthWithoutDialog(settings, check).Status);
        }

        [Fact]
        public void CheckOptionExitsWithTheStatusCode()
        {
            // 引数が足りなければサーバー未設定 (-9) より先に Invalid (-1)
            Assert.Equal(255, Launch("/CHECK user1").Item1);
            Configure(s => { });
            Assert.Equal(Tuple.Create(0, ""), Launch("/CHECK user1 pass1"));
            Assert.Equal(255, Launch("check user1 wrong").Item1);
            server.Stop();
            Assert.Equal(253, Launch("/CHECK user1 pass1").Item1);
        }

        [Fact]
        public void LoginOptionRecordsTheUserAndStartsRebro()
        {
            Configure(s => s.Electric = true);
            Assert.Equal(Tuple.Create(255, ""), Launch("LOGIN user1 pass1"));
            Assert.Equal(Tuple.Create(0, "Rebro-E.exe"), Launch("/LOGIN user1 pass1 7"));
            var settings = new Settings();
            settings.Load();
            Assert.Equal("user1", settings.AuthenticatedUserID);
        }

        [Fact]
        public void SettingsAreSavedWithEncryptedPasswords()
        {
            var settings = new Settings();
            Assert.Equal(new object[] { true, 443, true, "" }, new object[] { settings.AutoRun, settings.LoginPort, settings.LoginUseSsl, settings.LoginServer });
            settings.Password = "secret1";
            settings.LoginPassword = "secret2";
            settings.LoginServer = "login.local";
            settings.LoginPort = 8080;
            settings.Save();
            Assert.DoesNotContain("secret", File.ReadAllText(Directory.GetFiles(home, "Settings.xml", SearchOption.AllDirectories).Single()));

            // LoginUseSsl は未保存でもサーバーとポートがあれば false
            settings = new Settings();
            settings.Load();
            Assert.Equal(new object[] { "secret1", "secret2", "login.local", 8080, false }, new object[] { settings.Password, settings.LoginPassword, settings.LoginServer, settings.LoginPort, settings.LoginUseSsl });
        }

        [Fact]
        public void HaspServerAddressIsSavedAndLoaded()
        {
            string address = null;
            Assert.True(Settings.SaveHaspSetting("hasp.local"));
            Assert.True(Settings.LoadHaspSetting(ref address));
            Assert.Equal("hasp.local", address);
            Settings.SaveHaspSetting("");
            Settings.LoadHaspSetting(ref address);
            Assert.Equal("", address);
        }

        [Fact]
        public async Task ProxyOfInternetInfosIsUsedForRequests()
        {
            // プロキシの代わり: 届いた要求行を返し、ログインには OK と答える
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            Func<Task<string>> nextRequestLine = () => Task.Run(() =>
            {
                using (var client = proxy.AcceptTcpClient())
                {
                    var line = new StreamReader(client.GetStream()).ReadLine();
                    var response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nOK");
                    client.GetStream().Write(response, 0, response.Length);
                    return line;
                }
            });
            var requestLine = nextRequestLine();
            Directory.CreateDirectory(home + "/.local/share/TALDEVIA Systems/Rebro UpdateData");
            var proxyPort = ((IPEndPoint)proxy.LocalEndpoint).Port.ToString();
            new InternetInfos { IsProxy = true, ProxyType = "1", ProxyAddress = "127.0.0.1", ProxyPort = proxyPort, ProxyUserName = "proxyuser", ProxyUserPswd = "proxypass" }.Save();
            Assert.Equal("proxypass", ((NetworkCredential)new InternetInfos().GetProxy().Credentials).Password);

            var check = new LoginOptionArgs { ID = "user1", Password = "pass1" };
            var settings = Configure(s => s.LoginServer = "login.rebro.invalid");
            Assert.Equal(ResponseStatus.StatusType.Success, LoginOptionUtility.AuthWithoutDialog(settings, check).Status);
            Assert.StartsWith("POST http://login.rebro.invalid:", await requestLine);

            // 自動プロキシスクリプト: スクリプトが返すプロキシを通す
            File.WriteAllText(home + "/proxy.pac", "function FindProxyForURL(url, host) { return dnsDomainIs(host, '.rebro.invalid') ? 'PROXY 127.0.0.1:" + proxyPort + "; DIRECT' : 'DIRECT'; }");
            new InternetInfos { IsProxy = true, ProxyType = "2", ProxyScript = new Uri(home + "/proxy.pac").AbsoluteUri }.Save();
            requestLine = nextRequestLine();
            Assert.Equal(ResponseStatus.StatusType.Success, LoginOptionUtility.AuthWithoutDialog(settings, check).Status);
            Assert.StartsWith("POST http://login.rebro.invalid:", await requestLine);
            proxy.Stop();
        }

        [Fact]
        public void LoginOptionArgsAreValidatedAndStatusesCoded()
        {
            Assert.True(LoginOptionArgs.IsTarget("check") && LoginOptionArgs.IsTarget("/LOGIN"));
            Assert.False(LoginOptionArgs.IsTarget("-CHECK") || LoginOptionArgs.IsTarget("drawing.reb"));

            // 選別番号は LOGIN のときだけ保持し、LOGIN には必須
            var check = new LoginOptionArgs { ID = "user1", Password = "pass1", SortingNumber = "7" };
            Assert.True(check.Validate());
            Assert.Null(check.SortingNumber);
            var login = new LoginOptionArgs { Method = LoginOptionArgs.MethodType.LOGIN, ID = "user1", Password = "pass1" };
            Assert.False(login.Validate());
            login.SortingNumber = "7";
            Assert.True(login.Validate());

            var codes = new[]
            {
                new ResponseStatus(ResponseStatus.StatusType.Success).GetStatusCode(),
                new ResponseStatus(ResponseStatus.StatusType.Invalid, ResponseStatus.ErrorReasonType.ConnectionFailed).GetStatusCode(),
                new ResponseStatus(ResponseStatus.StatusType.Error, ResponseStatus.ErrorReasonType.ConnectionFailed).GetStatusCode(),
                new ResponseStatus(ResponseStatus.StatusType.Error).GetStatusCode(),
            };
            Assert.Equal(new[] { 0, -1, -3, -9 }, codes);
        }

        private void StartServer(params string[] authTypes)
        {
            server?.Stop();
            server = LoginServer.Program.Start(port, home + "/users.txt", authTypes);
        }

        private Settings Configure(Action<Settings> configure)
        {
            var settings = new Settings { LoginServer = "127.0.0.1", LoginPort = port, LoginUseSsl = false };
            configure(settings);
            settings.Save();
            return settings;
        }

        // RebroLauncher を別プロセスで起動し (xdotool の操作があれば OK ボタン (%1) の表示を待って行う)、終了コードと Rebro の代役の出力を返す
        private static Tuple<int, string> Launch(string arguments, string xdotool = null)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RebroLauncher.exe");
            var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            if (xdotool != null)
                Process.Start("timeout", "60 xdotool search --sync --onlyvisible --name ^OK$ sleep 1 " + xdotool).WaitForExit();
            if (!process.WaitForExit(60000))
                process.Kill();
            var output = process.StandardOutput.ReadToEnd();
            return Tuple.Create(process.ExitCode, output.Trim());
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Tuple<Type, Action<Form>> On<T>(Action<T> action) where T : Form
        {
            return Tuple.Create(typeof(T), (Action<Form>)(form => action((T)form)));
        }

        private static Tuple<Type, Action<Form>> LogIn(string password)
        {
            return On<LoginDialog>(dialog =>
            {
                dialog.User = "user1";
                dialog.Password = password;
                dialog.okButton.PerformClick();
            });
        }

        // メッセージボックスの文言を記録して閉じる
        private Tuple<Type, Action<Form>> Message()
        {
            var type = typeof(Form).Assembly.GetType("System.Windows.Forms.MessageBox+MessageBoxForm");
            return Tuple.Create(type, (Action<Form>)(form =>
            {
                messages.Add((string)type.GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                form.Close();
            }));
        }

        // 次に表示されるフォームを手順どおりに操作する。20秒で残ったフォームを閉じる
        private void Operate(params Tuple<Type, Action<Form>>[] steps)
        {
            var queue = new Queue<Tuple<Type, Action<Form>>>(steps);
            var deadline = DateTime.Now.AddSeconds(20);
            var timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                if (queue.Count > 0 && queue.Peek().Item1.IsInstanceOfType(form))
                {
                    // タイマーの外で実行し、手順が開いたメッセージボックスにも次のタイマーが届くようにする
                    var step = queue.Dequeue().Item2;
                    forms.Add(form);
                    form.BeginInvoke((Action)(() => step(form)));
                }
                else if (DateTime.Now > deadline)
                {
                    form?.Close();
                }
                if (queue.Count == 0 || (form == null && DateTime.Now > deadline))
                    timer.Stop();
            };
            timer.Start();
        }
    }
}
