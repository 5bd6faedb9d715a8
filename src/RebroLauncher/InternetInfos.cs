/*
 * Keeps the launcher's proxy settings and a per-install identifier in a tagged text file under the
 * user's local application data folder. The constructor fixes the file path and calls Load, which
 * fills the public fields from lines of the form "<Tag>value". Load falls back to Save when the
 * file is missing, cannot be read or has no GUID, so Save can assign a new GUID and rewrite the
 * file. The proxy password is held decrypted in memory and passed through CodeLock on each read
 * and write of the file. GetProxy turns the current fields into an IWebProxy, or null when no
 * proxy applies.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace RebroLauncher
{
    /// <summary>
    /// レブロのインターネット情報を保持するクラス
    /// (ユーザーフォルダに保存)
    /// </summary>
    public class InternetInfos
    {
        /// <summary>
        /// Full path of InternetInfos.txt, set once in the constructor and shared by Load and Save.
        /// </summary>
        private string path;

        //プロキシを使用するか
        public bool IsProxy;
        //プロキシの種類
        //0=Defaultブラウザの設定を使用する
        //1=次のプロキシサーバーを使用する
        //2=自動プロキシスクリプトを使用する
        public string ProxyType;
        //◆オンラインプロキシ用
        public string ProxyAddress;
        public string ProxyPort;
        public string ProxyUserName;
        /// <summary>
        /// Plain text in memory; only the copy in the file is encrypted by CodeLock.
        /// </summary>
        public string ProxyUserPswd;
        //◆自動プロキシスクリプト用
        public string ProxyScript;

        //MACアドレスの代わりになるユニーク文字列
        public string GUID;

        //未知の行
        public string Line;

        /// <summary>
        /// Load runs here, so a new instance already reflects the file, or has just created it when
        /// it was absent.
        /// </summary>
        public InternetInfos()
        {
            //ユーザーのフォルダに保存
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALDEVIA Systems", "Rebro UpdateData");
            path = Path.Combine(dir, "InternetInfos.txt");
            Load();
        }

        public void Load()
        {
            if (File.Exists(path))
            {
                try
                {
                    StreamReader sr = new StreamReader(path, Encoding.UTF8);
                    // Each line is matched by its tag prefix; blank lines are skipped, which also
                    // drops the empty line that Save leaves after Line.
                    while (sr.Peek() >= 0)
                    {
                        string line = sr.ReadLine();
                        if (string.IsNullOrEmpty(line)) continue;
                        if (line.StartsWith("<IsProxy>"))
                        {
                            // Only the exact text "true" enables the proxy; "True" or any other
                            // value gives false.
                            IsProxy = (GetVal(line, "<IsProxy>") == "true");
                        }
                        else if (line.StartsWith("<ProxyType>"))
                        {
                            ProxyType = GetVal(line, "<ProxyType>");
                        }
                        else if (line.StartsWith("<ProxyAddress>"))
                        {
                            ProxyAddress = GetVal(line, "<ProxyAddress>");
                        }
                        else if (line.StartsWith("<ProxyPort>"))
                        {
                            ProxyPort = GetVal(line, "<ProxyPort>");
                        }
                        else if (line.StartsWith("<ProxyUserName>"))
                        {
                            ProxyUserName = GetVal(line, "<ProxyUserName>");
                        }
                        else if (line.StartsWith("<ProxyUserPswd>"))
                        {
                            // The stored value is Base64 ciphertext; a malformed value throws
                            // here, which ends the loop and leads to Save with only the fields
                            // read so far.
                            ProxyUserPswd = CodeLock(GetVal(line, "<ProxyUserPswd>"), false);
                        }
                        else if (line.StartsWith("<ProxyScript>"))
                        {
                            ProxyScript = GetVal(line, "<ProxyScript>");
                        }
                        else if (line.StartsWith("<GUID>"))
                        {
                            GUID = GetVal(line, "<GUID>");
                        }
                        else
                        {
                            //どれでもない場合
                            //知らない行は保持しておいて新規書き込み時に復活させる
                            Line += line + "\n";
                        }
                    }
                    sr.Close();
                    sr = null;
                    //無い場合は古いバージョンなので新規保存
                    if (!string.IsNullOrEmpty(GUID)) return;
                }
                catch (Exception)
                {
                }
            }
            // Reached when the file is missing, when reading threw, or when no GUID was read; Save
            // then generates a GUID and rewrites the whole file.
            Save();
        }

        public void Save()
        {
            try
            {
                //GUIDが無い場合は新規取得
                if (string.IsNullOrEmpty(GUID))
                {
                    GUID = Guid.NewGuid().ToString("N");
                }

                // Passing false overwrites the file; tags are written in the order Load recognizes
                // them, with the unknown lines kept in Line appended last.
                StreamWriter sw = new StreamWriter(path, false, Encoding.UTF8);
                string s = IsProxy ? "true" : "false";
                sw.WriteLine("<IsProxy>" + s);
                sw.WriteLine("<ProxyType>" + ProxyType);
                sw.WriteLine("<ProxyAddress>" + ProxyAddress);
                sw.WriteLine("<ProxyPort>" + ProxyPort);
                sw.WriteLine("<ProxyUserName>" + ProxyUserName);
                // A null or empty password is written as an empty value, since CodeLock returns ""
                // for it.
                sw.WriteLine("<ProxyUserPswd>" + CodeLock(ProxyUserPswd, true));
                sw.WriteLine("<ProxyScript>" + ProxyScript);
                sw.WriteLine("<GUID>" + GUID);
                // Line already ends in "\n", so WriteLine adds one blank line, which Load skips.
                sw.WriteLine(Line);
                sw.Close();
                sw = null;
            }
            catch (Exception)
            {
            }
        }

        //引数の"<XX>"を外します
        private string GetVal(string line, string key)
        {
            // Relies on the caller having matched the prefix with StartsWith; e.g.
            // "<ProxyPort>8080" with key "<ProxyPort>" gives "8080".
            return line.Substring(key.Length);
        }

        /// <summary>
        /// Returns null when IsProxy is false, when ProxyType is not "0", "1" or "2", or when type
        /// "1" has no address.
        /// </summary>
        public IWebProxy GetProxy()
        {
            IWebProxy ret = null;
            if (IsProxy)
            {
                if (ProxyType == "0")
                {
                    ret = WebRequest.GetSystemWebProxy();
                }
                else if (ProxyType == "1")
                {
                    if (!string.IsNullOrEmpty(ProxyAddress))
                    {
                        //ポート番号(無い場合は80)
                        var url = ProxyAddress;
                        if (!string.IsNullOrEmpty(ProxyPort))
                        {
                            // e.g. ProxyAddress "host" and ProxyPort "8080" give "host:8080"; with
                            // no port the address is passed to WebProxy as it is.
                            url += ":" + ProxyPort;
                        }
                        ret = new WebProxy(url);
                        if (!string.IsNullOrEmpty(ProxyUserName))
                        {
                            // Credentials are attached only when a user name is set; the password
                            // is the decrypted in-memory value.
                            ret.Credentials = new System.Net.NetworkCredential(ProxyUserName, ProxyUserPswd);
                        }
                    }
                }
                else if (ProxyType == "2")
                {
                    ret = new ScriptWebProxy(ProxyScript);
                }
            }
            return ret;
        }

        /// <summary>
        /// AESで暗号化・複合化
        /// </summary>
        private string CodeLock(string str, bool enc)
        {
            // Null or empty input yields "" in both directions, so an unset password round-trips
            // as empty.
            if (string.IsNullOrEmpty(str)) return "";

            //独自パスワード(乱数生成に使用)
            const string Key = "<ENCRYPTION_SALT>";
            var salt = Encoding.UTF8.GetBytes(Key);

            //鍵(32byte)
            //Rfc2898DeriveBytesを使用して結合
            var Rfc = new Rfc2898DeriveBytes("<ENCRYPTION_PASSWORD>", salt);
            Rfc.IterationCount = 1000; //反復処理回数
            //暗号化アルゴリズムRijndaelのインスタンスを作る(AES)
            var aes = new RijndaelManaged();
            // KeySize defaults to 256 bits, giving a 32-byte key; BlockSize is 128 bits, so the
            // next 16 bytes of the same derived stream become the IV, and swapping these two calls
            // would change both values.
            aes.Key = Rfc.GetBytes(aes.KeySize / 8);
            aes.IV = Rfc.GetBytes(aes.BlockSize / 8);

            //暗号化する文字列をバイト配列に変換する
            byte[] source;
            ICryptoTransform encryptor;
            if (enc)
            {
                source = Encoding.UTF8.GetBytes(str);
                encryptor = aes.CreateEncryptor();
            }
            else
            {
                // Decryption expects Base64 text; TransformFinalBlock also strips the padding
                // added when encrypting.
                source = Convert.FromBase64String(str);
                encryptor = aes.CreateDecryptor();
            }

            //変換
            var dest = encryptor.TransformFinalBlock(source, 0, source.Length);

            string ret;
            if (enc)
            {
                // Ciphertext is Base64 encoded so it fits on a single line of the text file.
                ret = Convert.ToBase64String(dest);
            }
            else
            {
                ret = Encoding.UTF8.GetString(dest);
            }
            return ret;
        }
    }
}
