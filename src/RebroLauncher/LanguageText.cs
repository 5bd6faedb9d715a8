/*
 * Holds the launcher's Japanese message and label texts as constants, grouped in nested classes by
 * the screen or dialog that shows them.
 */
namespace RebroLauncher
{
    public class LanguageText
    {
        /// <summary>
        /// Messages about switching between the server and the sub server, license availability and
        /// RebroLauncher already running.
        /// </summary>
        public class RebroLauncher
        {
            public const string Message01 = "サーバーのライセンスが見つかりました。\n\nサブサーバーから切り替えます。";
            public const string Message02 = "ライセンスが見つかりません。\n\nサブサーバーへ切り替えます。";
            public const string Message03 = "サーバーへの切り替えでエラーが発生しました。";
            public const string Message04 = "サブサーバーへの切り替えでエラーが発生しました。";
            public const string Message05 = "すべてのライセンスが使用中です。";
            public const string Message06 = "RebroLauncherはすでに起動しています。";
        }

        /// <summary>
        /// Login window title and errors for connection failure, login errors, a wrong ID or
        /// password, and failed communication with RebroLauncher.
        /// </summary>
        public class LoginOption
        {
            public const string Text01 = "レブロ ログイン";
            public const string Message01 = "サーバーに接続できませんでした。";
            public const string Message02 = "ログイン中にエラーが発生しました。";
            public const string Message03 = "IDまたはパスワードが間違っています。";
            public const string Message04 = "RebroLauncherとの通信に失敗しました。";
        }

        public class LoginServerDialog
        {
            /// <summary>
            /// "ログイン用外部ツールの選択"
            /// </summary>
            public const string OpenDialogTitle = "ログイン用外部ツールの選択";

            /// <summary>
            /// "実行ファイル(*.exe)|*.exe"
            /// </summary>
            public const string OpenDialogFilter = "実行ファイル(*.exe)|*.exe";
        }
    }
}
