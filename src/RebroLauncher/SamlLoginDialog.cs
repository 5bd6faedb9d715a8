/*
 * Modal login form that hosts a WebBrowser and loads the login server's Saml2 page. The page's
 * script calls back into a JavaScriptObject, and those callbacks set the form's result: OK with
 * User filled in on success, or Abort on error.
 */
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace RebroLauncher
{
    /// <summary>
    /// ログインサーバーのSAMLページでログインするダイアログ
    /// (ページのスクリプトが window.external.OnSuccess / OnError を呼ぶ)
    /// </summary>
    public class SamlLoginDialog : Form
    {
        internal readonly WebBrowser webBrowser = new WebBrowser { Dock = DockStyle.Fill };

        public SamlLoginDialog(string server, int port, bool useSsl, IWebProxy proxy)
        {
            var scriptObject = new JavaScriptObject();
            // Setting DialogResult on a modal form closes it, so ShowDialog returns OK and the
            // caller can then read User.
            scriptObject.Success += user =>
            {
                User = user;
                DialogResult = DialogResult.OK;
            };
            // Any error from the page closes the dialog with Abort, and the message is not kept.
            scriptObject.Error += message => DialogResult = DialogResult.Abort;
            webBrowser.ObjectForScripting = scriptObject;

            Controls.Add(webBrowser);
            Text = LanguageText.LoginOption.Text01;
            ClientSize = new Size(480, 560);
            StartPosition = FormStartPosition.CenterScreen;

            var scheme = useSsl ? "https" : "http";
            Load += (sender, e) => webBrowser.Navigate(string.Format("{0}://{1}:{2}/Saml2", scheme, server, port));
        }

        public string User { get; set; }
    }
}
