namespace RebroLauncher
{
	/// <summary>ステータスを扱うクラス。</summary>
	public class ResponseStatus
	{
		/// <summary>レスポンスで返すステータスを表す列挙。</summary>
		public enum StatusType
		{
			/// <summary>成功の場合。ステータス番号は<c>0</c></summary>
			Success = 0,

			/// <summary>無効な入力の場合。ステータス番号は<c>-1</c></summary>
			Invalid = 1,

			/// <summary>エラー発生の場合</summary>
			/// <remarks>上記以外</remarks>
			Error = 99,
		}

		/// <summary>エラー(<c>StatusType.Error</c>)の場合のエラー理由を表す列挙。</summary>
		public enum ErrorReasonType
		{
			/// <summary>上記以外の場合</summary>
			None = -1,

			/// <summary>すでにRebro連携を起動している場合。ステータス番号は<c>-2</c>。</summary>
			AlreadyRunning = 2,

			/// <summary>レブロとの接続に失敗した場合。ステータス番号は<c>-3</c>。</summary>
			ConnectionFailed = 3,

			/// <summary>失敗した場合。ステータス番号は<c>-9</c></summary>
			/// <remarks>上記以外</remarks>
			Other = 9,
		}

		private StatusType status;

		private ErrorReasonType errorReason;

		/// <summary>
		/// Initializes a new instance of the <see cref="ResponseStatus"/> class.
		/// </summary>
		/// <param name="status">ステータス</param>
		/// <param name="errorReason">エラーの理由</param>
		public ResponseStatus(StatusType status, ErrorReasonType errorReason)
		{
			this.status = status;
			// A reason is kept only for Error; any other status forces None. A passed reason is
			// therefore ignored for Success and Invalid.
			if (status == StatusType.Error)
			{
				this.errorReason = errorReason;
			}
			else
			{
				this.errorReason = ErrorReasonType.None;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ResponseStatus"/> class.
		/// </summary>
		/// <param name="status">ステータス</param>
		public ResponseStatus(StatusType status)
		{
			this.status = status;
			if (status == StatusType.Error)
			{
				// Error without an explicit reason becomes Other, giving code -9.
				this.errorReason = ErrorReasonType.Other;
			}
			else
			{
				this.errorReason = ErrorReasonType.None;
			}
		}

		/// <summary>ステータスを取得します。</summary>
		/// <value><see cref="StatusType"/>。</value>
		public StatusType Status
		{
			get
			{
				return this.status;
			}
		}

		/// <summary>エラー(<c>StatusType.Error</c>)の場合のエラー理由を取得します。</summary>
		/// <value><see cref="ErrorReasonType"/>。</value>
		public ErrorReasonType ErrorReason
		{
			get
			{
				return this.errorReason;
			}
		}

		/// <summary>
		/// ステータスとエラーの理由からステータス番号を取得します
		/// </summary>
		/// <param name="status">ステータス</param>
		/// <param name="errorReason">エラーの理由</param>
		/// <returns>ステータス番号</returns>
		public static int GetStatusCode(StatusType status, ErrorReasonType errorReason)
		{
			if (status != StatusType.Error)
			{
				// The code is the negated enum value. Success gives 0 and Invalid gives -1. For
				// Error the reason is used: AlreadyRunning -2, ConnectionFailed -3, Other -9.
				// Error paired with None gives -(-1) = 1.
				return -(int)status;
			}
			else
			{
				return -(int)errorReason;
			}
		}

		/// <summary>
		/// ステータスとエラーの理由からステータス番号を取得します
		/// </summary>
		/// <param name="status">ステータス</param>
		/// <returns>ステータス番号</returns>
		public static int GetStatusCode(StatusType status)
		{
			// With no reason given, Error always maps to -9, matching the single-argument
			// constructor.
			if (status != StatusType.Error)
			{
				return -(int)status;
			}
			else
			{
				return -(int)ErrorReasonType.Other;
			}
		}

		/// <summary>
		/// オブジェクトの保持する値よりステータス番号を取得します
		/// </summary>
		/// <returns>ステータス番号</returns>
		public int GetStatusCode()
		{
			if (status != StatusType.Error)
			{
				return -(int)status;
			}
			else
			{
				return -(int)errorReason;
			}
		}
	}
}
