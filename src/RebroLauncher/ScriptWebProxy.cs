using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Jint;

namespace RebroLauncher
{
    /// <summary>
    /// 自動プロキシスクリプト(PAC)の FindProxyForURL を実行して要求ごとにプロキシを決めるクラス
    /// </summary>
    public class ScriptWebProxy : IWebProxy
    {
        //スクリプトから呼べる関数(dnsResolve・myIpAddressはC#側で用意)
        private const string Functions = @"
function isPlainHostName(host) { return host.indexOf('.') < 0; }
function dnsDomainIs(host, domain) { return host.length >= domain.length && host.substring(host.length - domain.length) == domain; }
function localHostOrDomainIs(host, hostdom) { return host == hostdom || hostdom.lastIndexOf(host + '.', 0) == 0; }
function isResolvable(host) { return dnsResolve(host) != null; }
function dnsDomainLevels(host) { return host.split('.').length - 1; }
function shExpMatch(str, exp) { return new RegExp('^' + exp.replace(/[.+^${}()|[\]\\]/g, '\\$&').replace(/\*/g, '.*').replace(/\?/g, '.') + '$').test(str); }
function isInNet(host, pattern, mask) {
    var toNumber = function (ip) { return ip.split('.').reduce(function (n, part) { return n * 256 + Number(part); }, 0); };
    var address = dnsResolve(host);
    return address != null && ((toNumber(address) ^ toNumber(pattern)) & toNumber(mask)) == 0;
}";

        private readonly string scriptUrl;
        private Engine engine;

        public ICredentials Credentials { get; set; }

        public ScriptWebProxy(string scriptUrl)
        {
            this.scriptUrl = scriptUrl;
        }

        public Uri GetProxy(Uri destination)
        {
            //最初の要求でスクリプトをプロキシを通さずに取得
            if (engine == null)
            {
                var script = new WebClient { Proxy = null }.DownloadString(scriptUrl);
                engine = new Engine()
                    .SetValue("dnsResolve", new Func<string, string>(DnsResolve))
                    .SetValue("myIpAddress", new Func<string>(() => DnsResolve(Dns.GetHostName()) ?? "127.0.0.1"))
                    .Execute(Functions)
                    .Execute(script);
            }
            //"PROXY host:port; DIRECT" の先頭を使用
            var first = engine.Invoke("FindProxyForURL", destination.ToString(), destination.Host).ToString().Split(';')[0].Trim().Split(' ');
            return first[0].ToUpperInvariant() == "PROXY" ? new Uri("http://" + first[first.Length - 1]) : destination;
        }

        public bool IsBypassed(Uri host)
        {
            return GetProxy(host) == host;
        }

        private static string DnsResolve(string host)
        {
            try
            {
                return Dns.GetHostAddresses(host).FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork)?.ToString();
            }
            catch (SocketException)
            {
                return null;
            }
        }
    }
}
