/*
 * Keeps user settings as string pairs in one dictionary that Load fills from an XML file and Save
 * writes back. Each typed property reads its key, parses it and falls back to a fixed default when
 * the key is missing or unparsable. Setters change only memory until Save runs. The constructor
 * picks a per-product folder for that file based on which executables sit beside the program. Two
 * password properties are encrypted with a PBKDF2-derived key before storage. Static helpers read
 * and rewrite a separate ini file holding a server address.
 */
namespace LicenseManager
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Security.Cryptography;
	using System.Text;
	using System.Windows.Forms;
	using System.Xml;

	/// <summary>
	/// 設定を扱うクラスです
	/// </summary>
	public class Settings
	{
		/// <summary>
		/// Full path of the settings XML, fixed by the constructor and shared by Load() and Save(),
		/// so both read and write the same file.
		/// </summary>
		private string path;

		/// <summary>
		/// Raw stored values keyed by property name: booleans and integers as their ToString text,
		/// the two passwords as Base64 ciphertext. Any key read from the file is kept even if no
		/// property uses it, so Save writes it back.
		/// </summary>
		private Dictionary<string, string> dictionary;

		/// <summary>
		/// コンストラクタです
		/// </summary>
		public Settings()
		{
			// Id used as the settings folder name; it stays 20 unless the startup folder holds the
			// -A executable but not the plain one.
			int productId = 20;

			if (File.Exists(Application.StartupPath + @"\Rebro-A.exe"))
			{
				// If both executables are present the id stays 20; if only the -A one is present
				// it becomes 29, so such an install keeps its settings under folder 29.
				if (File.Exists(Application.StartupPath + @"\Rebro.exe"))
				{
					productId = 20;
				}
				else
				{
					productId = 29;
				}
			}

			// Builds the path under the user's local application data, one folder per id, ending
			// for example in \29\Settings.xml in the case above. Nothing is read here, so
			// properties return defaults until Load runs.
			path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + string.Format(@"\NYK Systems\Rebro LicenseManager\{0}\Settings.xml", productId);
			// Starts empty, so every getter returns its default before Load, or after a Load that
			// fails.
			dictionary = new Dictionary<string, string>();
		}

		/// <summary>起動後、自動的に起動動作を行うかどうかを取得または設定します。</summary>
		/// <value>
		/// <c>true</c>は起動後、自動的に起動動作を行います。<c>false</c>は起動後、
		/// ユーザによるマウス操作を行うことで起動動作を行います。初期値は<c>true</c>です。
		/// </value>
		public bool AutoRun
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("AutoRun"))
				{
					// A missing key yields true, and so does unparsable text, because value starts
					// as true and the catch leaves it unchanged.
					return true;
				}

				//値の取得
				bool value = true;
				try
				{
					// bool.Parse accepts "True" or "False" in any case, with surrounding spaces,
					// which matches the text the setter writes.
					value = bool.Parse(dictionary["AutoRun"]);
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["AutoRun"] = value.ToString();
			}
		}

		/// <summary>最後に選択していたタブのインデックスを取得または設定します。</summary>
		/// <value>
		/// 最後に選択していたタブのインデックスを表す整数。初期値は<c>0</c>です。
		/// </value>
		public int Page
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("Page"))
				{
					return 0;
				}

				//値の取得
				int value = 0;
				try
				{
					// Text such as "abc" or a number out of int range throws here, and the getter
					// then returns 0.
					value = int.Parse(dictionary["Page"]);
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["Page"] = value.ToString();
			}
		}

		/// <summary>
		/// Net起動のみを使用するかを取得または設定します。初期値は<c>false</c>です。
		/// </summary>
		public bool NetOnly
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("NetOnly"))
				{
					return false;
				}

				//値の取得
				bool value = false;
				try
				{
					value = bool.Parse(dictionary["NetOnly"]);
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["NetOnly"] = value.ToString();
			}
		}

		/// <summary>
		/// 連携起動からの起動かをチェック済みか
		/// </summary>
		public bool CheckedRunFromRebro
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("CheckedRunFromRebro"))
				{
					return false;
				}

				//値の取得
				bool value = false;
				try
				{
					value = bool.Parse(dictionary["CheckedRunFromRebro"]);
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["CheckedRunFromRebro"] = value.ToString();
			}
		}

		/// <summary>
		/// 連携起動からの起動かどうか
		/// </summary>
		public bool RunFromRebro
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("RunFromRebro"))
				{
					return false;
				}

				//値の取得
				bool value = false;
				try
				{
					value = bool.Parse(dictionary["RunFromRebro"]);
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["RunFromRebro"] = value.ToString();
			}
		}

		/// <summary>シリアルナンバーを取得または設定します。</summary>
		/// <value>シリアルナンバーを表す文字列。初期値は<c>空文字列</c>です。</value>
		public string SerialNumber
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("SerialNumber"))
				{
					return string.Empty;
				}

				//値の取得
				string value = string.Empty;
				try
				{
					value = dictionary["SerialNumber"];
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["SerialNumber"] = value;
			}
		}

		/// <summary>パスワードを取得または設定します。</summary>
		/// <value>
		/// パスワードを表す文字列。初期値は<c>空文字列</c>です。
		/// </value>
		public string Password
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("Password"))
				{
					return string.Empty;
				}

				//値の取得
				string value = string.Empty;
				try
				{
					// The stored text is Base64 ciphertext. If it is not valid Base64 or fails to
					// decrypt with CodeLock's key, the exception is caught and an empty string is
					// returned.
					value = this.CodeLock(this.dictionary["Password"], false);
				}
				catch (Exception)
				{
					//解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				// Encrypts before storing, so the dictionary and the saved file hold only CodeLock
				// output; null or "" is stored as "" because CodeLock returns "" for both.
				dictionary["Password"] = this.CodeLock(value, true);
			}
		}

		/// <summary>パスワードを保存するかを取得または設定します。</summary>
		/// <value>
		/// パスワードを保存する場合は<c>true</c>。初期値は<c>false</c>です。
		/// </value>
		public bool SavePassword
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("SavePassword"))
				{
					return false;
				}

				//値の取得
				bool value = false;
				try
				{
					value = bool.Parse(dictionary["SavePassword"]);
				}
				catch (Exception)
				{
					//解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["SavePassword"] = value.ToString();
			}
		}

		/// <summary>エレクトリックフラグを取得と保存を設定します。</summary>
		/// <value>
		/// エレクトリックフラグを取得と保存を<c>true</c>で行う設定。初期値は<c>false</c>です。
		/// </value>
		public bool Electric
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("Electric"))
				{
					return false;
				}

				//値の取得
				bool value = false;
				try
				{
					value = bool.Parse(dictionary["Electric"]);
				}
				catch (Exception)
				{
					//解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["Electric"] = value.ToString();
			}
		}

		/// <summary>Netエレクトリックフラグを取得と保存を設定します。</summary>
		/// <value>
		/// Netエレクトリックフラグを取得と保存を<c>true</c>で行う設定。初期値は<c>false</c>です。
		/// </value>
		public bool NetElectric
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("NetElectric"))
				{
					return false;
				}

				//値の取得
				bool value = false;
				try
				{
					value = bool.Parse(dictionary["NetElectric"]);
				}
				catch (Exception)
				{
					//解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["NetElectric"] = value.ToString();
			}
		}

		/// <summary>アカデミックフラグを取得と保存を設定します。</summary>
		/// <value>
		/// アカデミックフラグを取得と保存を<c>true</c>で行う設定。初期値は<c>false</c>です。
		/// </value>
		public bool Academic
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("Academic"))
				{
					return false;
				}

				//値の取得
				bool value = false;
				try
				{
					value = bool.Parse(dictionary["Academic"]);
				}
				catch (Exception)
				{
					//解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["Academic"] = value.ToString();
			}
		}

		/// <summary>ログイン情報の保存方法を取得または設定します。</summary>
		/// <value>
		/// IDとパスワード、選別番号でログインを<c>true</c>
		/// ログインIDとログインパスワードを<c>false</c>
		/// 初期値は<c>false</c>です。
		/// </value>
		public bool LoginOption
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("LoginOption"))
				{
					return false;
				}

				//値の取得
				bool value = false;
				try
				{
					value = bool.Parse(dictionary["LoginOption"]);
				}
				catch (Exception)
				{
					//解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}
			set
			{
				dictionary["LoginOption"] = value.ToString();
			}
		}

		/// <summary>ライセンス認証済みのユーザーIDを取得または設定します。</summary>
		/// <value>
		/// ユーザーIDを表す文字列。初期値は<c>空文字列</c>です。
		/// </value>
		public string AuthenticatedUserID
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!this.dictionary.ContainsKey("AuthenticatedUserID"))
				{
					return string.Empty;
				}

				//値の取得
				string value = string.Empty;
				try
				{
					value = this.dictionary["AuthenticatedUserID"];
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["AuthenticatedUserID"] = value;
			}
		}

		/// <summary>ログインに使用するユーザーIDを取得または設定します。</summary>
		/// <value>
		/// ログインに使用するユーザーIDを表す文字列。初期値は<c>空文字列</c>です。
		/// </value>
		public string LoginUserID
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!this.dictionary.ContainsKey("LoginUserID"))
				{
					return string.Empty;
				}

				//値の取得
				string value = string.Empty;
				try
				{
					value = this.dictionary["LoginUserID"];
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["LoginUserID"] = value;
			}
		}

		/// <summary>ログインに使用するパスワードを取得または設定します。</summary>
		/// <value>
		/// ログインに使用するパスワードを表す文字列。初期値は<c>空文字列</c>です。
		/// </value>
		public string LoginPassword
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!this.dictionary.ContainsKey("LoginPassword"))
				{
					return string.Empty;
				}

				//値の取得
				string value = string.Empty;
				try
				{
					// Uses CodeLockLoginPassword's separate key, so a value written through
					// Password will not decrypt here to its original text, and any failure gives
					// "".
					value = this.CodeLockLoginPassword(this.dictionary["LoginPassword"], false);
				}
				catch (Exception)
				{
					//解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				// Stored as Base64 ciphertext under the login key; null or "" is stored as "".
				dictionary["LoginPassword"] = this.CodeLockLoginPassword(value, true);
			}
		}

		/// <summary>ログイン時にパスワードを保存するかを取得または設定します。</summary>
		/// <value>
		/// パスワードを保存を<c>true</c>で行う設定。初期値は<c>false</c>です。
		/// </value>
		public bool LoginSavePassword
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!this.dictionary.ContainsKey("LoginSavePassword"))
				{
					return false;
				}

				//値の取得
				bool value = false;
				try
				{
					value = bool.Parse(this.dictionary["LoginSavePassword"]);
				}
				catch (Exception)
				{
					//解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				this.dictionary["LoginSavePassword"] = value.ToString();
			}
		}

		/// <summary>ログインサーバーのIPアドレスを取得または設定します。</summary>
		/// <value>
		/// ログインサーバーのIPアドレスを表す文字列。初期値は<c>空文字列</c>です。
		/// </value>
		public string LoginServer
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("LoginServer"))
				{
					return string.Empty;
				}

				//値の取得
				string value = string.Empty;
				try
				{
					value = dictionary["LoginServer"];
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["LoginServer"] = value;
			}
		}

		/// <summary>ログインサーバーのポートを取得または設定します。</summary>
		/// <value>
		/// ログインサーバーのポートを表す整数。初期値は<c>443</c>です。
		/// </value>
		public int LoginPort
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("LoginPort"))
				{
					return 443;
				}

				//値の取得
				int value = 443;
				try
				{
					// Unparsable text falls back to 443, just as a missing key does.
					value = int.Parse(dictionary["LoginPort"]);
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["LoginPort"] = value.ToString();
			}
		}

		/// <summary>ログインサーバーとの通信でSSLを使用するかを取得または設定します。</summary>
		/// <value>
		/// ログインサーバーとの通信でSSLを使用する場合は<c>true</c>。初期値は<c>true</c>。
		/// 但し、LoginServer、LoginPort設定が存在する場合は<c>false</c>
		/// </value>
		public bool LoginUseSsl
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("LoginUseSsl"))
				{
					// With no stored choice, SSL is on unless both the LoginServer and LoginPort
					// keys exist; for example, a file holding those two keys but no LoginUseSsl
					// gives false. Only the presence of those keys counts, not their values.
					return !(dictionary.ContainsKey("LoginServer") && dictionary.ContainsKey("LoginPort"));
				}

				//値の取得
				bool value = true;
				// Unlike the missing-key case, unparsable stored text yields true here even when
				// LoginServer and LoginPort are set.
				try
				{
					value = bool.Parse(dictionary["LoginUseSsl"]);
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["LoginUseSsl"] = value.ToString();
			}
		}


		/// <summary>社内用ログインサーバーのIPアドレスを取得または設定します。</summary>
		/// <value>
		/// 社内用ログインサーバーのIPアドレスを表す文字列。初期値は<c>空文字列</c>です。
		/// </value>
		public string SubLoginServer
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("SubLoginServer"))
				{
					return string.Empty;
				}

				//値の取得
				string value = string.Empty;
				try
				{
					value = dictionary["SubLoginServer"];
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["SubLoginServer"] = value;
			}
		}

		/// <summary>社内用ログインサーバーのポートを取得または設定します。</summary>
		/// <value>
		/// 社内用ログインサーバーのポートを表す整数。初期値は<c>443</c>です。
		/// </value>
		public int SubLoginPort
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("SubLoginPort"))
				{
					return 443;
				}

				//値の取得
				int value = 443;
				try
				{
					value = int.Parse(dictionary["SubLoginPort"]);
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["SubLoginPort"] = value.ToString();
			}
		}

		/// <summary>社内用ログインサーバーとの通信でSSLを使用するかを取得または設定します。</summary>
		/// <value>
		/// 社内用ログインサーバーとの通信でSSLを使用する場合は<c>true</c>。初期値は<c>true</c>。
		/// </value>
		public bool SubLoginUseSsl
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("SubLoginUseSsl"))
				{
					// The default is true with no dependence on SubLoginServer or SubLoginPort,
					// unlike LoginUseSsl.
					return true;
				}

				//値の取得
				bool value = true;
				try
				{
					value = bool.Parse(dictionary["SubLoginUseSsl"]);
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["SubLoginUseSsl"] = value.ToString();
			}
		}

		/// <summary>社内用ライセンスを使用するかを取得または設定します。</summary>
		/// <value>
		/// 社内用ライセンスを使用する場合は<c>true</c>。初期値は<c>false</c>です。
		/// </value>
		public bool UsingSubServer
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("UsingSubServer"))
				{
					return false;
				}

				//値の取得
				bool value = false;
				try
				{
					value = bool.Parse(dictionary["UsingSubServer"]);
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["UsingSubServer"] = value.ToString();
			}
		}

		/// <summary>サーバーのIPアドレスを取得または設定します。</summary>
		/// <value>
		/// サーバーのIPアドレスを表す文字列。初期値は<c>空文字列</c>です。
		/// </value>
		public string Server
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("Server"))
				{
					return string.Empty;
				}

				//値の取得
				string value = string.Empty;
				try
				{
					value = dictionary["Server"];
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["Server"] = value;
			}
		}

		/// <summary>サブサーバーのアドレスを取得または設定します。</summary>
		/// <value>
		/// サブサーバーのアドレスを表す文字列。初期値は<c>空文字列</c>です。
		/// </value>
		public string SubServer
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("SubServer"))
				{
					return string.Empty;
				}

				//値の取得
				string value = string.Empty;
				try
				{
					value = dictionary["SubServer"];
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["SubServer"] = value;
			}
		}

		/// <summary>外部認証プログラムのパスを取得または設定します。</summary>
		/// <value>
		/// 外部認証プログラムのパスを表す文字列。初期値は<c>空文字列</c>です。
		/// </value>
		public string ExternalAuthExecutablePath
		{
			get
			{
				//キーが存在しない場合はデフォルト値を返す
				if (!dictionary.ContainsKey("ExternalAuthExecutablePath"))
				{
					return string.Empty;
				}

				//値の取得
				string value = string.Empty;
				try
				{
					value = dictionary["ExternalAuthExecutablePath"];
				}
				catch (Exception)
				{
					/// 解析に失敗した場合はデフォルト値
				}

				//値の返却
				return value;
			}

			set
			{
				dictionary["ExternalAuthExecutablePath"] = value;
			}
		}

		/// <summary>
		/// haspセッティングのファイル名
		/// </summary>
		/// <value>haspセッティングファイルのフルパス</value>
		public static string HaspSettingFileName
		{
			get
			{
				string name = @"\SafeNet Sentinel\Sentinel LDK\hasp_104980.ini";
				// Rebuilt on every access from the current user's local application data folder,
				// so LoadHaspSetting and SaveHaspSetting both use this same file.
				return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + name;
			}
		}

		/// <summary>設定を既定のXmlファイルから読み込みます。</summary>
		public void Load()
		{
			// Reads the path fixed in the constructor.
			this.Load(this.path);
		}

		/// <summary>設定を指定したXmlファイルから読み込みます。</summary>
		/// <param name="filename">Xmlファイルへのパス。</param>
		public void Load(string filename)
		{
			// XMLドキュメントを取得
			XmlDocument document = new XmlDocument();
			// With no resolver, DTDs and external entities referenced by the file are not fetched.
			document.XmlResolver = null;

			// Any failure, such as a missing file on first run or malformed XML, is swallowed and
			// leaves the dictionary as it was. Callers cannot tell a failed load from an empty
			// file.
			try
			{
				// XMLドキュメントを読み込み
				document.Load(filename);

				// 構成ファイルから値を読み込み
				XmlElement parent = document.DocumentElement;

				if (parent != null)
				{
					// Only direct children of the root element are read, and the root's name is
					// not checked.
					foreach (XmlNode node in parent.ChildNodes)
					{
						XmlElement e = node as XmlElement;

						// 要素かつ名前が Value の時
						if (e != null && e.Name == "Value")
						{
							// キー属性の値を取得
							String key = e.GetAttribute("Key");

							// キー属性の値が取得出来る時
							if (!string.IsNullOrEmpty(key))
							{
								// Entries merge into the existing dictionary without clearing it.
								// For duplicate keys in the file the later element wins, and
								// elements with an empty or absent Key attribute are skipped.
								this.dictionary[key] = e.InnerText;
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>設定を既定のXmlファイルへ保存します。</summary>
		public void Save()
		{
			// XMLドキュメントを作成
			XmlDocument document = new XmlDocument();
			// Builds a fresh document each time, so the file ends up with exactly the current
			// dictionary entries: a Settings root with one Value element per key.
			document.AppendChild(document.CreateXmlDeclaration("1.0", "utf-8", null));
			XmlElement parent = document.CreateElement("Settings");
			document.AppendChild(parent);

			// すべての値を Value 要素として書き込み
			foreach (KeyValuePair<string, string> pair in this.dictionary)
			{
				XmlElement e = document.CreateElement("Value");
				e.SetAttribute("Key", pair.Key);
				e.InnerText = pair.Value;
				parent.AppendChild(e);
			}

			// Errors such as denied access are swallowed, so the caller gets no sign that a save
			// failed.
			try
			{
				// Load と同じく URI として解決したパスへ、フォルダを作成してから保存
				string filename = new Uri(this.path).LocalPath;
				// Creates the per-product folder, which does not exist before the first save;
				// without this step document.Save would throw and the catch below would drop the
				// settings unnoticed.
				Directory.CreateDirectory(Path.GetDirectoryName(filename));
				document.Save(filename);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Rebroの起動するEXEのフルパスを取得します
		/// </summary>
		/// <param name="dkOptimization">DK-Payを最適化して起動するなら<c>true</c></param>
		/// <param name="exePath">EXEのフルパス</param>
		/// <param name="fid">起動する製品の機能ID。</param>
		public unsafe void GetRebroExePath(bool dkOptimization, ref string exePath, int* fid)
		{
			// Checked in priority order: the optimization flag beats Electric, which beats
			// Academic, and otherwise the plain executable is used. For example, Electric and
			// Academic both true with the flag false gives the -E executable and fid 24. Electric
			// and Academic come from the dictionary, so without Load both read false. Every branch
			// sets exePath and writes through fid, which must point to a writable int.
			if (dkOptimization)
			{
				exePath = Application.StartupPath + @"\Rebro-D.exe";
				*fid = 40;
			}
			else if (Electric)
			{
				exePath = Application.StartupPath + @"\Rebro-E.exe";
				*fid = 24;
			}
			else if (Academic)
			{
				exePath = Application.StartupPath + @"\Rebro-A.exe";
				*fid = 29;
			}
			else
			{
				exePath = Application.StartupPath + @"\Rebro.exe";
				*fid = 20;
			}
		}

		/// <summary>
		/// haspの設定値を読み込み
		/// </summary>
		/// <param name="server">haspのサーバー</param>
		/// <returns>設定値が読み込めたならtrue</returns>
		public static bool LoadHaspSetting(ref string server)
		{
			// Cleared first, so the caller gets "" whenever the file is missing, has no serveraddr
			// line, or reading fails before a match.
			server = "";

			try
			{
				// A missing file is not an error: the method returns true with server left as "".
				if (File.Exists(HaspSettingFileName))
				{
					// The file is decoded as Shift_JIS, the same encoding SaveHaspSetting writes.
					StreamReader sr = new StreamReader(HaspSettingFileName, Encoding.GetEncoding("Shift_JIS"));
					string line = null;
					while ((line = sr.ReadLine()) != null)
					{
						// The first line starting with this prefix wins; the match is
						// case-sensitive, and a leading space on the line prevents it.
						if (line.StartsWith("serveraddr="))
						{
							server = line.Substring(11);
							break;
						}
					}
					sr.Close();
				}
			}
			catch (Exception)
			{
				// Open or read failures return false, and server then holds "" unless a match was
				// already taken.
				return false;
			}
			return true;
		}

		/// <summary>
		/// haspの設定値を保存
		/// </summary>
		/// <returns>設定値が書き込んだならtrue</returns>
		public static bool SaveHaspSetting(string server)
		{
			try
			{
				// Opens with append set to false, so the whole file is replaced and any other
				// lines it held are dropped. If the folder does not exist the constructor throws
				// and false is returned.
				StreamWriter sw = new StreamWriter(HaspSettingFileName, false, Encoding.GetEncoding("Shift_JIS"));
				// This line is written on every save. The server line follows only for a non-empty
				// address, so SaveHaspSetting("") followed by LoadHaspSetting gives "" and true.
				sw.WriteLine("broadcastsearch=0");
				if (!string.IsNullOrEmpty(server))
				{
					sw.WriteLine("serveraddr=" + server);
				}
				sw.Close();
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// 暗号化/復号化
		/// </summary>
		/// <param name="str">暗号化/復号化する文字列</param>
		/// <param name="enc">暗号化するときはtrue</param>
		/// <returns>暗号化/復号化された文字列</returns>
		private string CodeLock(string str, bool enc)
		{
			// Null and empty both map to "" in either direction, so an empty stored value
			// round-trips to "" without touching the cipher.
			if (string.IsNullOrEmpty(str))
			{
				return "";
			}

			// The salt and the passphrase below fix the derived key and IV; changing either leaves
			// previously stored Password values undecryptable.
			string salt = "SETTINGS_SALT_PLACEHOLDER";

			// 文字列をbyte型配列に変換する
			byte[] bsSalt = Encoding.UTF8.GetBytes(salt);

			// 疑似乱数生成器を作成する
			var deriveBytes = new Rfc2898DeriveBytes("SETTINGS_PASSWORD_PLACEHOLDER", bsSalt);

			// 反復処理回数を指定する デフォルトで1000回
			deriveBytes.IterationCount = 1000;

			// RijndaelManagedオブジェクトを作成
			var rijndael = new RijndaelManaged();

			// キーを、Saltを使用して生成する
			rijndael.Key = deriveBytes.GetBytes(rijndael.KeySize / 8);

			// 初期化ベクタを、Saltを使用して生成
			rijndael.IV = deriveBytes.GetBytes(rijndael.BlockSize / 8);

			// 暗号化・複合化するためのオブジェクトを作成
			byte[] sourceByte;
			// The key and IV above come in sequence from one derive stream; RijndaelManaged's
			// default 256-bit key and 128-bit block take 32 bytes, then 16. The transform uses the
			// default CBC mode with PKCS7 padding.
			ICryptoTransform transform;
			// Encryption takes UTF-8 text, while decryption expects the Base64 this method
			// produced; Convert.FromBase64String throws FormatException on anything else.
			if (enc)
			{
				// 暗号化
				sourceByte = Encoding.UTF8.GetBytes(str);
				transform = rijndael.CreateEncryptor();
			}
			else
			{
				// 複合化
				sourceByte = Convert.FromBase64String(str);
				// A wrong key or corrupted data usually makes TransformFinalBlock throw
				// CryptographicException on bad padding, which the property getters catch.
				transform = rijndael.CreateDecryptor();
			}

			// 暗号化・複合化する
			byte[] resultByte = transform.TransformFinalBlock(sourceByte, 0, sourceByte.Length);

			string result;
			// Size example: a 5-character ASCII password is 5 bytes, padded to one 16-byte block,
			// which becomes 24 Base64 characters. Exactly 16 bytes of plain text pad to 32 bytes
			// and 44 characters.
			if (!enc)
			{
				result = Encoding.UTF8.GetString(resultByte);
			}
			else
			{
				string bsResult = Convert.ToBase64String(resultByte);
				result = bsResult.ToString();
			}

			return result;
		}

		/// <summary>
		/// 暗号化/復号化
		/// </summary>
		/// <param name="str">暗号化/復号化する文字列</param>
		/// <param name="enc">暗号化するときはtrue</param>
		/// <returns>暗号化/復号化された文字列</returns>
		private string CodeLockLoginPassword(string str, bool enc)
		{
			if (string.IsNullOrEmpty(str))
			{
				return "";
			}

			// Same procedure as CodeLock but with its own salt and passphrase, so LoginPassword
			// and Password values are keyed apart and cannot be swapped.
			string salt = "LOGIN_SALT_PLACEHOLDER";

			// 文字列をbyte型配列に変換する
			byte[] bsSalt = Encoding.UTF8.GetBytes(salt);

			// 疑似乱数生成器を作成する
			var deriveBytes = new Rfc2898DeriveBytes("LOGIN_PASSWORD_PLACEHOLDER", bsSalt);

			// 反復処理回数を指定する デフォルトで1000回
			deriveBytes.IterationCount = 1000;

			// RijndaelManagedオブジェクトを作成
			var rijndael = new RijndaelManaged();

			// キーを、Saltを使用して生成する
			rijndael.Key = deriveBytes.GetBytes(rijndael.KeySize / 8);

			// 初期化ベクタを、Saltを使用して生成
			rijndael.IV = deriveBytes.GetBytes(rijndael.BlockSize / 8);

			// 暗号化・複合化するためのオブジェクトを作成
			byte[] sourceByte;
			ICryptoTransform transform;
			if (enc)
			{
				// 暗号化
				sourceByte = Encoding.UTF8.GetBytes(str);
				transform = rijndael.CreateEncryptor();
			}
			else
			{
				// 複合化
				sourceByte = Convert.FromBase64String(str);
				transform = rijndael.CreateDecryptor();
			}

			// 暗号化・複合化する
			byte[] resultByte = transform.TransformFinalBlock(sourceByte, 0, sourceByte.Length);

			// The output format matches CodeLock: Base64 when encrypting, UTF-8 text when
			// decrypting.
			string result;
			if (!enc)
			{
				result = Encoding.UTF8.GetString(resultByte);
			}
			else
			{
				string bsResult = Convert.ToBase64String(resultByte);
				result = bsResult.ToString();
			}

			return result;
		}
	}
}
