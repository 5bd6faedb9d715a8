// ログイン用外部ツール (サインインツール) の代役: 本物は作り直さない。
// 環境変数 EXTERNAL_LOGIN_ACCOUNT に与えられたアカウント "<ID> <Password> <SortingNumber>" で、
// 同じフォルダの RebroLauncher.exe を /LOGIN <ID> <Password> <SortingNumber> として起動する。
using System;
using System.Diagnostics;
using System.IO;

namespace ExternalLogin
{
    public static class Program
    {
        public static void Main()
        {
            var launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RebroLauncher.exe");
            Process.Start(launcher, "/LOGIN " + Environment.GetEnvironmentVariable("EXTERNAL_LOGIN_ACCOUNT"));
        }
    }
}
