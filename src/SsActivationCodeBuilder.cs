/*
 * Normalizes an activation code. The constructor drops every '-' into PlaneText, and ToString
 * regroups the characters in fours joined by '-', for example AB-CDEF to ABCDEF to ABCD-EF.
 */
namespace Sealed
{
	/// <summary>
	/// ライセンス入力文字（Activation Code）制御クラス
	/// </summary>
	public class SsActivationCodeBuilder
	{
		public string PlaneText { get; }
		/// <summary>
		/// コンストラクター
		/// </summary>
		/// <param name="code">ライセンス入力文字列</param>
		public SsActivationCodeBuilder(string code)
		{
			this.PlaneText = "";

			// A null or empty code leaves PlaneText empty, and ToString then returns null rather
			// than an empty string.
			if (!string.IsNullOrEmpty(code))
			{
				foreach(char ch in code)
				{
					if(ch!='-')
					{
						this.PlaneText+=ch;
					}
				}
			}
		}

		/// <summary>
		/// 文字列の取得
		/// </summary>
		/// <returns>ライセンス入力文字列</returns>
		public override string ToString()
		{
			if (string.IsNullOrEmpty(this.PlaneText))
            {
				return null;
            }

			var ret = "";
			var count = 0;

			foreach (var ch in this.PlaneText)
			{
				if (0 < count)
                {
					// count is the number of characters already written, so a dash goes in at
					// counts 4, 8, 12 and so on; ten characters give ABCD-EFGH-IJ.
					if ((count % 4) == 0)
                    {
						ret += "-";
					}
                }
				ret += ch;
				++count;
			}
			return ret;
		}
	}
}
