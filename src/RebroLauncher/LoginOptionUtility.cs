/*
 * Authenticates the launcher's user against a login server, with a fallback server read from
 * settings, and fetches startup arguments from another process. Login runs an interactive loop: it
 * asks for a server when none is configured, queries /AuthType, then offers a dialog per
 * advertised type in order, and can go back to the server dialog. AuthWithoutDialog posts the
 * credentials from arguments straight to /Login. Both share the static Timeout for their HTTP
 * requests. Both write their results back into the shared Settings and save them in finally
 * blocks, so settings persist even on exceptions. GetArgsFromOldProcess reads one line over a
 * named pipe and acknowledges it.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using LicenseManager;

namespace RebroLauncher
{
    public class LoginOptionUtility
    {
        /// <summary>
        /// Milliseconds, as HttpWebRequest.Timeout expects, so 10000 is ten seconds. It is applied
        /// to both GetAuthType and CheckAccount.
        /// </summary>
        public static int Timeout = 10000;

        /// <summary>
        /// Returns true only when a Password or Saml2 dialog returns OK. It returns false when the
        /// server dialog is cancelled with no server, when the password dialog returns Ignore, or
        /// when every auth type is tried without success.
        /// </summary>
        public static bool Login(Settings settings, string args, string pipeName)
        {
            IWebProxy proxy = new InternetInfos().GetProxy();

            // These locals are updated from the dialogs and written back in the finally block,
            // whatever the outcome.
            string id = settings.LoginUserID;
            string pass = settings.LoginPassword;
            string authUserID = settings.AuthenticatedUserID;
            bool savePass = settings.LoginSavePassword;
            try
            {
                bool noServer = string.IsNullOrEmpty(settings.LoginServer);
                bool showServerDialog = noServer;
                var server = settings.LoginServer;
                var port = settings.LoginPort;
                var useSsl = settings.LoginUseSsl;

                var externalAuthPath = settings.ExternalAuthExecutablePath;

                // startIndex -1 means the auth types must be fetched again; otherwise it is the
                // index to resume the dialog sequence at.
                string[] authTypeResult = null;
                int startIndex = -1;
                while (true)
                {
                    if (showServerDialog)
                    {
                        // On OK the server fields are re-read from settings and the auth-type
                        // state is reset, so types are fetched from the newly chosen server.
                        if (new LoginServerDialog(settings).ShowDialog() == DialogResult.OK)
                        {
                            noServer = false;
                            server = settings.LoginServer;
                            port = settings.LoginPort;
                            useSsl = settings.LoginUseSsl;
                            externalAuthPath = settings.ExternalAuthExecutablePath;
                            authTypeResult = null;
                            startIndex = -1;
                        }
                        else if (noServer)
                        {
                            // Cancelling while no server is known ends the login. Cancelling with
                            // a server set keeps the current server and the current startIndex.
                            return false;
                        }
                        showServerDialog = false;
                    }

                    if (startIndex < 0)
                    {
                        // A null result means the request failed; a 404 has already been turned
                        // into a password-only list.
                        authTypeResult = GetAuthType(server, port, useSsl, proxy);
                        if (authTypeResult == null)
                        {
                            if (!string.IsNullOrEmpty(settings.SubLoginServer))
                            {
                                // From here on, server, port and useSsl point at the sub server,
                                // so every later dialog in this pass uses it.
                                server = settings.SubLoginServer;
                                port = settings.SubLoginPort;
                                useSsl = settings.SubLoginUseSsl;

                                authTypeResult = GetAuthType(server, port, useSsl, proxy);
                            }
                            if (authTypeResult == null)
                            {
                                MessageBox.Show(LanguageText.LoginOption.Message01, LanguageText.LoginOption.Text01, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                // Setting noServer makes a cancel of the reopened server dialog
                                // end the login instead of retrying the same failing server.
                                noServer = true;
                                showServerDialog = true;
                                continue;
                            }
                        }
                        startIndex = 0;
                    }

                    // Types are tried in the server's order and unknown entries are skipped. For
                    // ["Saml2","Password"], a SAML dialog that does not return OK leads straight
                    // to the password dialog.
                    for (int i = startIndex; i < authTypeResult.Length; i++)
                    {
                        var authType = authTypeResult[i];
                        if (authType == "Password")
                        {
                            // Prefilled with the last entered values, so a retry after an Abort
                            // keeps what the user typed.
                            var dialog = new LoginDialog(server, port, useSsl, proxy, externalAuthPath, args, pipeName) { User = id, Password = pass, SavePassword = savePass };
                            var result = dialog.ShowDialog();
                            id = dialog.User;
                            pass = dialog.Password;
                            savePass = dialog.SavePassword;
                            // Copied for every result, not just OK, so the finally block saves the
                            // last user name shown.
                            authUserID = dialog.User;
                            if (result == DialogResult.OK)
                                return true;
                            else if (result == DialogResult.Abort)
                            {
                                showServerDialog = true;
                                // Resuming at i reopens this same password dialog if the server
                                // dialog is then cancelled. OK there resets startIndex to -1.
                                startIndex = i;
                                break;
                            }
                            else if (result == DialogResult.Ignore)
                            {
                                // Any other result, such as Cancel, falls through to the next auth
                                // type.
                                return false;
                            }
                        }
                        else if (authType == "Saml2")
                        {
                            var dialog = new SamlLoginDialog(server, port, useSsl, proxy);
                            var result = dialog.ShowDialog();
                            if (result == DialogResult.OK)
                            {
                                authUserID = dialog.User;
                                return true;
                            }
                            else if (result == DialogResult.Abort)
                            {
                                // Abort only shows an error. Then, like any other non-OK result,
                                // it moves on to the next type.
                                MessageBox.Show(LanguageText.LoginOption.Message02, LanguageText.LoginOption.Text01, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                        }
                    }

                    // The outer loop repeats only when an Abort asked for the server dialog;
                    // otherwise all types were tried and login fails.
                    if (!showServerDialog)
                        break;
                }

                return false;
            }
            finally
            {
                settings.LoginUserID = id;
                // The password is kept only when saving was chosen; otherwise an empty string
                // replaces any stored one.
                settings.LoginPassword = savePass ? pass : "";
                settings.LoginSavePassword = savePass;
                settings.AuthenticatedUserID = authUserID;
                settings.Save();
            }
        }

        /// <summary>
        /// Runs without UI. The sub server is tried after any non-success from the main server,
        /// Invalid included, and the sub server's result is returned even if it also fails.
        /// AuthenticatedUserID changes only on a successful LOGIN method.
        /// </summary>
        public static ResponseStatus AuthWithoutDialog(Settings settings, LoginOptionArgs loginOptionArgs)
        {
            IWebProxy proxy = new InternetInfos().GetProxy();
            var user = loginOptionArgs.ID;
            var authUserID = settings.AuthenticatedUserID;
            try
            {
                var server = settings.LoginServer;
                var port = settings.LoginPort;
                var useSsl = settings.LoginUseSsl;

                if (string.IsNullOrEmpty(server))
                {
                    // Settings are still saved by the finally block, with AuthenticatedUserID
                    // unchanged.
                    return new ResponseStatus(ResponseStatus.StatusType.Error, ResponseStatus.ErrorReasonType.Other);
                }

                ResponseStatus res = CheckAccount(server, port, useSsl, proxy, loginOptionArgs);
                if (res.Status == ResponseStatus.StatusType.Success)
                {
                    if (loginOptionArgs.Method == LoginOptionArgs.MethodType.LOGIN)
                        authUserID = user;
                }
                else if (!string.IsNullOrEmpty(settings.SubLoginServer))
                {
                    server = settings.SubLoginServer;
                    port = settings.SubLoginPort;
                    useSsl = settings.SubLoginUseSsl;

                    res = CheckAccount(server, port, useSsl, proxy, loginOptionArgs);
                    if (res.Status == ResponseStatus.StatusType.Success && loginOptionArgs.Method == LoginOptionArgs.MethodType.LOGIN)
                    {
                        authUserID = user;
                    }
                }

                // This is the result of whichever server was asked last.
                return res;
            }
            finally
            {
                settings.AuthenticatedUserID = authUserID;
                settings.Save();
            }
        }

        /// <summary>
        /// Connects to a pipe on the local machine ("."), allowing 2000 ms to connect and 2000 ms
        /// for one line. On success args receives that line and "OK" is sent back. On timeout or
        /// any exception it returns false and leaves args unchanged.
        /// </summary>
        public static bool GetArgsFromOldProcess(ref string args, string pipeName)
        {
            StreamWriter sw = null;
            NamedPipeClientStream clientPipe = null;
            StreamReader sr = null;
            try
            {
                clientPipe = new NamedPipeClientStream(".", pipeName,
                PipeDirection.InOut);

                // Throws TimeoutException if no server accepts within two seconds; that is caught
                // below.
                clientPipe.Connect(2000);

                sr = new StreamReader(clientPipe);
                var task = sr.ReadLineAsync();
                // Wait returns false if the line did not arrive in time, and then args is not
                // touched.
                var result = task.Wait(2000);
                if (result)
                {
                    args = task.Result;
                    sw = new StreamWriter(clientPipe);
                    // AutoFlush pushes the acknowledgement onto the pipe at once instead of
                    // leaving it buffered.
                    sw.AutoFlush = true;
                    sw.WriteLine("OK");
                    return true;
                }
                return false;
            }
            catch (System.TimeoutException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Each object is null if its creation was never reached, so only created ones are
                // disposed: writer, then reader, then pipe.
                if (sw != null)
                {
                    sw.Dispose();
                }
                if (sr != null)
                {
                    sr.Dispose();
                }
                if (clientPipe != null)
                {
                    clientPipe.Dispose();
                }
            }
        }

        private static string[] GetAuthType(string server, int port, bool useSsl, IWebProxy proxy)
        {
            var scheme = useSsl ? "https" : "http";
            var url = string.Format("{0}://{1}:{2}/AuthType", scheme, server, port);
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = Timeout;
                request.Proxy = proxy;
                request.Method = "GET";
                request.Accept = "application/json";
                request.AutomaticDecompression = DecompressionMethods.GZip;
                request.Headers.Add("Accept-Encoding", "gzip");
                request.UserAgent = "RebroLauncher";

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    var serializer = new DataContractJsonSerializer(typeof(string[]));
                    // The body must be a JSON string array such as ["Password","Saml2"]; anything
                    // else throws and yields null.
                    return (string[])serializer.ReadObject(stream);
                }
            }
            catch (WebException ex)
            {
                // A 404 means the server has no AuthType endpoint and is treated as password-only.
                // Every other failure returns null, which Login handles as unreachable.
                if (ex.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                {
                    return new[] { "Password" };
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static ResponseStatus CheckAccount(string server, int port, bool useSsl, IWebProxy proxy, LoginOptionArgs loginOptionArgs)
        {
            var scheme = useSsl ? "https" : "http";
            // The form-encoded ID and Password are posted to /Login. Success requires the body to
            // be exactly "OK"; any other body is Invalid.
            var url = string.Format("{0}://{1}:{2}/Login", scheme, server, port);

            // Escaping keeps a '&' or '=' in the values from splitting fields; "a&b" is sent as
            // "a%26b".
            var postBody = string.Format("ID={0}&Password={1}", Uri.EscapeDataString(loginOptionArgs.ID), Uri.EscapeDataString(loginOptionArgs.Password));
            var postData = Encoding.UTF8.GetBytes(postBody);
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = Timeout;
                request.Proxy = proxy;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // This is the UTF-8 byte count, which differs from the character count for
                // non-ASCII input.
                request.ContentLength = postData.Length;
                request.AutomaticDecompression = DecompressionMethods.GZip;
                request.Headers.Add("Accept-Encoding", "gzip");
                request.UserAgent = "RebroLauncher";

                using (var stream = request.GetRequestStream())
                {
                    stream.Write(postData, 0, postData.Length);
                    stream.Flush();
                    stream.Close();
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var st = response.GetResponseStream())
                using (var sr = new StreamReader(st, Encoding.UTF8))
                {
                    // The comparison is exact with no trimming, so "OK" followed by a newline
                    // counts as Invalid.
                    if (sr.ReadToEnd() == "OK")
                    {
                        return new ResponseStatus(ResponseStatus.StatusType.Success);
                    }
                    return new ResponseStatus(ResponseStatus.StatusType.Invalid);
                }
            }
            catch (Exception)
            {
                // GetResponse also throws WebException for HTTP error statuses, so those end up
                // here as ConnectionFailed too.
                return new ResponseStatus(ResponseStatus.StatusType.Error, ResponseStatus.ErrorReasonType.ConnectionFailed);
            }
        }
    }
}
