using System;
using Seal.Slogger;
using Seal.STranslator;
using Seal.Win32;

namespace Sealed
{
	/// <summary>
	/// チェック要･不要のイベントパラメーター
	/// </summary>
	public class CheckNeedUpdateEventArgs : EventArgs
	{
		/// <summary>
		/// 要･不要状態
		/// </summary>
		public bool NeedUpdate { get; set; }

		/// <summary>
		/// メッセージ
		/// </summary>
		public string Message { get; set; }

		/// <summary>
		/// A non-empty message means the check failed, and NeedUpdate is then not acted on.
		/// LicenseUpdater treats any non-empty message as an error.
		/// </summary>
		public CheckNeedUpdateEventArgs(bool need_update, string message)
		{
			NeedUpdate = need_update;
			Message = message;
		}
	}

	/// <summary>
	/// 状態変化時のイベントパラメーター
	/// </summary>
	public class SealedEventArgs : EventArgs
	{
		/// <summary>
		/// 通知メッセージ
		/// </summary>
		public string Message { get; set; }
		/// <summary>
		/// ライセンス状態
		/// </summary>
		public Sealed.ELicenseCondition Condition { get; set; }

		/// <summary>
		/// コンストラクター
		/// </summary>
		public SealedEventArgs()
		{
			Message = null;
			// With no arguments, Condition defaults to NOENTRY, the same default as the
			// two-argument constructor.
			Condition = Sealed.ELicenseCondition.ELC_NOENTRY;
		}

		/// <summary>
		/// コンストラクター
		/// </summary>
		/// <param name="msg">変化メッセージ</param>
		/// <param name="condition">ライセンス状態</param>
		public SealedEventArgs(string msg, Sealed.ELicenseCondition condition = Sealed.ELicenseCondition.ELC_NOENTRY)
		{
			// A null or empty msg signals success. Handlers treat any other text as an error
			// message.
			Message = msg;
			Condition = condition;
		}
	}
}
