// Rebro (CAD プログラム) の代役: 本体は作り直さない。
// RebroLauncher がどう起動したかを見せるため、自分のファイル名と引数を一行に出力して終わる。
using System;
using System.IO;
using System.Reflection;

namespace Rebro
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine(string.Join(" ", Path.GetFileName(Assembly.GetEntryAssembly().Location.Replace('\\', Path.DirectorySeparatorChar)), string.Join(" ", args)).TrimEnd());
        }
    }
}
