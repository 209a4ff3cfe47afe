namespace Sealed
{
	/// <summary>
	/// ライセンス種別
	/// </summary>
	public enum ELicenseType
	{
		ELT_UNKNOWN = 0,
		ELT_FREEWARE,
		ELT_TRIAL,
		ELT_PERSONAL,
		ELT_PROFESSIONAL,
		ELT_ENTERPRISE,
		ELT_CUSTOM,
	}

	/// <summary>
	/// 期限種別: PERIOD_END and PERIOD_PERIOD share the PERIOD_END bit (fixed end date).
	/// </summary>
	public enum EPeriod
	{
		PERIOD_NONE = 0,
		PERIOD_START = 1,
		PERIOD_END = 2,
		PERIOD_PERIOD = PERIOD_END | 4,
		PERIOD_NO_END = 8,
		Daily = 16,
	}

	/// <summary>
	/// バージョン確認結果
	/// </summary>
	public enum EVersionCheckResult
	{
		NOERROR = 0,
		ERROR,
		EXCEPTED,
		DISABLED,
		NONEED_UPDATE,
		CANCELED,
	}

	/// <summary>
	/// バージョン比較結果
	/// </summary>
	public enum EVersionCompareResult
	{
		ERROR = 0,
		NONEED_UPDATE,
		NEED_UPDATE,
	}
}
