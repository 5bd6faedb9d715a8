/*
 * Holds login options taken from arguments: a method, an ID, a password and a sorting number.
 * IsTarget tells whether an argument is one of the method words, in any case, with or without a
 * leading slash. Set Method before SortingNumber, because that setter drops the value unless
 * Method is already LOGIN; Validate then checks the fields each method needs.
 */
namespace RebroLauncher
{
	using System;

	/// <summary>ログイン方式の引数を扱うクラス。</summary>
	public class LoginOptionArgs
	{
		/// <summary>チェック/ログインメソッドの定義。</summary>
		public enum MethodType
		{
			/// <summary>検証。</summary>
			CHECK = 0,
			/// <summary>ログイン。</summary>
			LOGIN = 1,
		}

		/// <summary>
		/// Starts as CHECK, since that member is 0, the enum default.
		/// </summary>
		private LoginOptionArgs.MethodType method;

		private string id;

		private string password;

		private string sortingNumber;

		/// <summary>検索対象の引数の配列。</summary>
		private static string[] TargetArgs => new string[] { "CHECK", "/CHECK", "LOGIN", "/LOGIN" };

		/// <summary>引数メソッドを取得または設定します。</summary>
		/// <value>
		/// <see cref="LoginOptionArgs.MethodType.CHECK"/>、<see cref="LoginOptionArgs.MethodType.LOGIN"/>。
		/// 初期値は<see cref="LoginOptionArgs.MethodType.CHECK"/>です。
		/// </value>
		public LoginOptionArgs.MethodType Method
		{
			get
			{
				return this.method;
			}

			set
			{
				this.method = value;
			}
		}

		/// <summary>IDを取得または設定します。</summary>
		/// <value>IDを表す文字列。</value>
		public string ID
		{
			get
			{
				return this.id;
			}

			set
			{
				this.id = value;
			}
		}

		/// <summary>パスワードを取得または設定します。</summary>
		/// <value>パスワードを表す文字列。</value>
		public string Password
		{
			get
			{
				return this.password;
			}

			set
			{
				this.password = value;
			}
		}

		/// <summary>選別番号を取得または設定します。</summary>
		/// <value>
		/// 選別番号を表す文字列。
		/// ただし、<see cref="LoginOptionArgs.Method"/>に<c>LOGIN</c>がセットされていない場合、設定は無視されます
		/// </value>
		public string SortingNumber
		{
			get
			{
				return this.sortingNumber;
			}

			set
			{
				// ログイン起動の場合のみ値をセットする
				if (this.method == LoginOptionArgs.MethodType.LOGIN)
				{
					// For example, setting SortingNumber while Method is CHECK and switching to
					// LOGIN afterwards leaves it null, so Validate returns false.
					this.sortingNumber = value;
				}
			}
		}

		/// <summary>指定された文字列が、引数のIDに該当する文字列かを評価します。</summary>
		/// <param name="value">判定対象の文字列。</param>
		/// <returns>IDに該当する文字列は<c>true</c>。</returns>
		public static bool IsTarget(string value)
		{
			foreach (string target in TargetArgs)
			{
				// For example, "/login" and "Check" match, while "-LOGIN" and null do not.
				if (target.Equals(value, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// 引数が正常かどうかを判定する（チェックの為、ライセンス認証・排他ロックまでは行わない）
		/// </summary>
		/// <returns>引数が正常な場合には<c>true</c></returns>
		public bool Validate()
		{
			// CHECK needs a non-empty ID and password; LOGIN also needs a sorting number.
			if (this.method == MethodType.CHECK)
			{
				// チェックの場合
				return !(string.IsNullOrEmpty(this.id) || string.IsNullOrEmpty(this.password));
			}
			else
			{
				// ログインの場合
				return !(string.IsNullOrEmpty(this.id) || string.IsNullOrEmpty(this.password) || string.IsNullOrEmpty(this.sortingNumber));
			}
		}
	}
}
