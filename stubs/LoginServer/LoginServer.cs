// ログインサーバーの代役: RebroLauncher が使う HTTP の API だけを 127.0.0.1 で提供する。
//   LoginServer.exe <port> <users file> [auth type ...]
//   GET /AuthType : 起動時に与えた認証方式 (Password, Saml2) の JSON 配列。与えなければ 404 (ランチャーは Password とみなす)
//   POST /Login   : フォームの ID と Password を users file の行 "ID Password" と照合し、OK か NG を返す
//   GET /Saml2    : SAML ログインページ。スクリプトが /Login で照合し window.external.OnSuccess(id) か OnError(message) を呼ぶ
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace LoginServer
{
    public static class Program
    {
        private const string SamlPage = @"<!DOCTYPE html>
<html><head><meta charset=""utf-8""><title>SAML ログイン</title></head><body>
<form onsubmit=""return login()"">ID <input id=""id""><br>パスワード <input id=""password"" type=""password""><br><button>ログイン</button></form>
<script>
function login() {
  var id = document.getElementById('id').value;
  var request = new XMLHttpRequest();
  request.open('POST', '/Login', false);
  request.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
  request.send('ID=' + encodeURIComponent(id) + '&Password=' + encodeURIComponent(document.getElementById('password').value));
  if (request.responseText == 'OK') window.external.OnSuccess(id); else window.external.OnError('IDまたはパスワードが間違っています。');
  return false;
}
</script></body></html>";

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1], args.Skip(2).ToArray());
            Console.WriteLine("Login server on http://127.0.0.1:{0}/", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string usersFile, string[] authTypes)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    try
                    {
                        Handle(context, usersFile, authTypes);
                    }
                    catch (Exception)
                    {
                        context.Response.Abort();
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Handle(HttpListenerContext context, string usersFile, string[] authTypes)
        {
            string body = null;
            string contentType = "text/plain; charset=utf-8";
            switch (context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath)
            {
                case "GET /AuthType":
                    if (authTypes.Length > 0)
                    {
                        body = "[" + string.Join(",", authTypes.Select(type => "\"" + type + "\"")) + "]";
                        contentType = "application/json";
                    }
                    break;
                case "POST /Login":
                    var form = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd().Split('&')
                        .Select(pair => pair.Split('='))
                        .ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1].Replace('+', ' ')));
                    var account = form["ID"] + " " + form["Password"];
                    body = File.ReadAllLines(usersFile).Any(line => line.Trim() == account) ? "OK" : "NG";
                    break;
                case "GET /Saml2":
                    body = SamlPage;
                    contentType = "text/html; charset=utf-8";
                    break;
            }

            if (body == null)
            {
                context.Response.StatusCode = 404;
            }
            else
            {
                var data = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = contentType;
                context.Response.OutputStream.Write(data, 0, data.Length);
            }
            context.Response.Close();
        }
    }
}
