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
            // Mono は "<フォルダ>\Rebro.exe" をそのまま起動するので、\ もフォルダの区切りとして除く
            var name = Path.GetFileName(Assembly.GetEntryAssembly().Location.Replace('\\', Path.DirectorySeparatorChar));
            Console.WriteLine((name + " " + string.Join(" ", args)).TrimEnd());
        }
    }
}
