/*
 * Manages a product's license on this machine. The constructor derives a per-machine folder under
 * the user's application data and creates the SystemInformation and LicenseInformations objects;
 * later calls read, check, register or update the license through that LicenseInformations object.
 * Requests that finish asynchronously follow one pattern: a private handler is subscribed to the
 * License event and License is called. When the request finishes, the handler unsubscribes,
 * refreshes Condition and rest_days through CheckCondition, and re-raises the result on this
 * class's internal event. Condition is the shared state, and every assignment goes through
 * setCondision, which raises ConditionChanged only on a real change. Each request method reports
 * failure through its completion event when License is null.
 */
using System;
using Seal.Slogger;
using Seal.STranslator;
using System.IO;
using Seal.Win32;
using System.Text;

namespace Sealed
{
	/// <summary>
	/// ライセンスマネージャークラス
	/// </summary>
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
	public sealed class Sealed
	{
		#region おまじない
		/// <summary>
		/// SSHTTPS接続で使用しているウエブサーバーの HTTPS のルートアドレス
		/// </summary>
		public const string HttpsRoot = @"https://licensing.example/";

		/// <summary>
		/// 外部プロセス用待ち時間（秒）
		/// </summary>
		public const int MAX_WAIT_SECONDS = 10;

		/// <summary>
		/// 外部プロセス用待ち時間（ミリ秒）
		/// </summary>
		public const int MAX_WAIT_MILLISECONDS = MAX_WAIT_SECONDS * 1000;

		/// ライセンス管理用フォルダー名
		/// <remarks>
		/// 内部利用なので変更却下
		/// </remarks>
		private const string licenseFolderName = "license";

		/// システム情報ファイル名
		private const string SystemInformationFileNode = "system.info";

		/// システム情報ファイルパス
		private string systemInfoFile;

		/// ライセンス情報ファイル名
		private const string LicenseInformationFileNode = "license.info";

		/// ライセンス情報ファイルパス
		private string licenseInfoFile;
		#endregion

		/// <summary>
		/// ログ出力
		/// </summary>
		internal SscLogger Logger;

		/// 更新確認済み
		private bool already_update_checked;

		/// <summary>
		/// ライセンス動作状態
		/// </summary>
		public enum ELicenseCondition
		{
			/// 起動未実行
			ELC_NOENTRY = 0,
			/// 使用可能
			ELC_ENOUGH,
			/// ダウンロード要
			ELC_NEEDDOWNLOAD,
			/// 登録済みマシンでない
			ELC_NOMACHINE,
			/// ブラックリスト認定された
			ELC_NGMACHINE,
			/// バージョンが古い
			ELC_OLDER,
			/// ライセンス有効期限間近
			ELC_EXPIRING,
			/// ライセンスが有効期限切れ
			ELC_EXPIRATION,
			/// ライセンス不足で使用できない
			ELC_OVERUSER,
			/// 多重登録されている
			ELC_MULTIPLE,
			/// 無効
			ELC_INVALID,
		}
		/// <summary>
		/// ライセンス状態が変化したときに発生するイベント
		/// </summary>
		/// <param name="sender">発生元</param>
		/// <param name="e">イベント情報</param>
		public delegate void SealedEventHandler(object sender, SealedEventArgs e);

		#region 変化イベント
		/// <summary>
		/// 初期化が完了した
		/// </summary>
		internal event SealedEventHandler Initialized;
		/// <summary>
		/// AC登録完了
		/// </summary>
		internal event LicenseInformations.SealedCheckUpdateHandler CheckNeedUpdateFinished;
		/// <summary>
		/// 登録完了
		/// </summary>
		internal event SealedEventHandler EntryFinished;
		/// <summary>
		/// 更新完了で発生
		/// </summary>
		internal event SealedEventHandler UpdateFinished;

		/// <summary>
		/// 条件が変化した
		/// </summary>
		internal event SealedEventHandler ConditionChanged;
		#endregion

		/// 動作状態
		private ELicenseCondition _condition = ELicenseCondition.ELC_INVALID;		// プロパティー用

		/// 残日数
		private int rest_days = -1;

		/// <summary>
		/// 動作状態
		/// </summary>
		internal ELicenseCondition Condition
		{
			get { return _condition; }
			// Setting Condition goes through setCondision, so every state change, including
			// internal ones, notifies ConditionChanged listeners.
			private set { this.setCondision(value); }
		}

		private void setCondision(ELicenseCondition condition)
		{
			ELicenseCondition lastCondition = this._condition;
			this._condition = condition;
			// The event carries a null message, and assigning the same value raises nothing. Two
			// assignments in a row can raise two events: onEntryFinished sets ELC_INVALID and then
			// the computed value, so ELC_ENOUGH to ELC_INVALID to ELC_ENOUGH notifies twice.
			if (lastCondition != condition)
			{
				ConditionChanged?.Invoke(this, new SealedEventArgs(null, condition));
			}
		}

		/// <summary>
		/// メーカー名
		/// </summary>
		public string Oem { get; set; }

		/// <summary>
		/// メーカー登録文字
		/// </summary>
		public string OemKey  { get; private set; }

		/// <summary>
		/// プロダクト名
		/// </summary>
		public string Product { get; set; }

		/// <summary>
		/// プロダクト登録文字
		/// </summary>
		public string ProductKey { get; private set; }

		/// <summary>
		/// プロダクトバージョン
		/// </summary>
		public System.Version version { get; set; }

		/// <summary>
		/// 残日数
		/// </summary>
		public int RestDays { get { return this.rest_days; } }

		/// <summary>
		/// プロダクトパス
		/// </summary>
		public string ProductPath { get; private set; }

		/// <summary>
		/// ユーザーレジストリ格納場所
		/// </summary>
		public string RegistFolder { get; private set; }

		/// <summary>
		/// システム情報
		/// </summary>
		public SystemInformation SysInfo { get; private set; }

		/// <summary>
		/// ライセンス情報
		/// </summary>
		public LicenseInformations License { get; private set; }

		/// <summary>
		/// エラー記録
		/// </summary>
		public string ErrorMessage { get; private set; }

		/// <summary>
		/// 変換オブジェクト
		/// </summary>
		public XmlTranslator Translator { get; private set; }

		/// <summary>
		/// 更新確認済みか
		/// </summary>
		/// <returns>true:確認済み</returns>
		public bool updateChecked()
		{
			// LicenseUpdater uses this flag to skip a second update check.
			return already_update_checked;
		}

		/// <summary>
		/// コンストラクター
		/// <para>ライセンスを動作環境で作動させるためのクラス</para>
		/// </summary>
		/// <param name="oem">メーカー名</param>
		/// <param name="oem_key">メーカー登録文字</param>
		/// <param name="product">プロダクト名</param>
		/// <param name="product_key">プロダクト登録文字</param>
		/// <param name="ver">プロダクトバージョン</param>
		public Sealed (string oem, string oem_key, string product, string product_key, System.Version ver, SscLogger logger = null)
		{
			this.Oem = oem;
			this.OemKey = oem_key;
			this.Product = product;
			this.ProductKey = product_key;
			this.version = ver;
			this.Logger = logger;
			ErrorMessage = null;
			try
			{
				// Building the folder creates directories as a side effect. If any step below
				// throws, the rest is skipped and SysInfo or License can stay null, which later
				// methods test for.
				RegistFolder = buildRegistFolder(oem, product);
				this.systemInfoFile = WinFunc.MakePath(null, this.RegistFolder, SystemInformationFileNode, null);
				this.SysInfo = new SystemInformation();
				this.licenseInfoFile = WinFunc.MakePath(null, this.RegistFolder, LicenseInformationFileNode, null);
				this.License = new LicenseInformations(oem, product, ver, this.licenseInfoFile);
			}
			catch (Exception e)
			{
				// Translator is still null while the constructor runs, because only setTranslator
				// assigns it, so tr returns this text unchanged.
				Logger?.errorLog(tr("Could not initialize Sealed :") + e.Message);
			}
		}

		/// <summary>
		/// 翻訳オブジェクトを与える
		/// </summary>
		/// <param name="translator">翻訳オブジェクト</param>
		/// <remarks>
		/// analyze()を呼び出す前に設定すること
		/// </remarks>
		public void setTranslator(XmlTranslator translator)
		{
			this.Translator = translator;
		}

		/// <summary>
		/// 翻訳メソード
		/// </summary>
		/// <param name="text">翻訳前テキスト</param>
		/// <returns>翻訳後テキスト</returns>
		internal string tr(string text)
		{
			// Without a translator the text is returned as given.
			if (this.Translator != null)
			{
				text = this.Translator.tr(text);
			}
			return text;
		}

		/// <summary>
		/// ライセンスグレード名の返答
		/// </summary>
		/// <param name="grade">ライセンスグレード</param>
		/// <returns>表示名</returns>
		public static string GradeName(ELicenseType grade)
		{
			string ret;

			// Each known ELicenseType maps to a fixed English name. Any other value, including an
			// out-of-range cast, gives Unknown license. A static method has no Translator, so
			// these names are not passed through tr.
			switch (grade)
			{
				case ELicenseType.ELT_FREEWARE:
					ret = "Free license";
					break;
				case ELicenseType.ELT_TRIAL:
					ret = "Trial license";
					break;
				case ELicenseType.ELT_PERSONAL:
					ret = "Personal license";
					break;
				case ELicenseType.ELT_PROFESSIONAL:
					ret = "Professional license";
					break;
				case ELicenseType.ELT_ENTERPRISE:
					ret = "Enterprise license";
					break;
				case ELicenseType.ELT_CUSTOM:
					ret = "Custom license";
					break;
				default:
					ret = "Unknown license";
					break;
			}

			return ret;
		}

		/// <summary>
		/// ライセンス情報の読込み
		/// <para>存在しない場合は新規に作成</para>
		/// </summary>
		/// <returns>true:読み込めた場合/false:読み込みに失敗</returns>
		public bool Read()
		{
			// Only a branch that actually loads the file can return true. A missing file gives
			// false even though Condition is refreshed.
			bool ret = false;

			if (!File.Exists(licenseInfoFile))
			{
				// When the file is missing, Condition is computed from a LicenseInformations that
				// has not read anything.
				License = new LicenseInformations(Oem, Product, version, licenseInfoFile);
				// rest_days is passed by ref, so CheckCondition updates RestDays along with
				// Condition.
				Condition = License.CheckCondition(Oem, Product, version, ref rest_days);
			}
			else if (License != null)
			{
				ret = License.Read();
				Condition = License.CheckCondition(Oem, Product, version, ref rest_days);
			}
			else
			{
				// Reached only when the file exists but the constructor left License null.
				License = new LicenseInformations(Oem, Product, version, licenseInfoFile);
				ret = License.Read();
				Condition = License.CheckCondition(Oem, Product, version, ref rest_days);
			}

			return ret;
		}

		/// <summary>
		/// 初期化処理
		/// <para>システム情報の読込みと登録状態の更新</para>
		/// </summary>
		public void Initialize()
		{
			ErrorMessage = null;

			// Clears the previous error and runs the system-information step directly; that step
			// raises Initialized whatever the outcome.
			onSystemInfoRead();
		}

		/// <summary>
		/// システム情報が確定した
		/// </summary>
		private void onSystemInfoRead()
		{
			string msg = "";

			try
			{
				// Logging errors are swallowed so they cannot stop initialization.
				try
				{
					Logger?.debugLog("on read system informations");
				}
				catch { }

				// Because Condition is reset to ELC_NOENTRY first, Initialized reports ELC_NOENTRY
				// on the early return and whenever an exception comes before CheckCondition.
				this.Condition = ELicenseCondition.ELC_NOENTRY;
				// Without an entry URL the license is dropped, so later requests report failure
				// through their completion events instead of calling License.
				if (SysInfo.EntryLicenseURL == null)
				{
					License = null;
					Logger?.errorLog("Invalid system information");
					msg = "Cannot access system informations";
					return;
				}

				// A fresh LicenseInformations replaces the one made in the constructor, and all
				// three completion handlers are attached to it before Read. The result of Read is
				// not used; only the condition computed afterwards is.
				License = new LicenseInformations(Oem, Product, version, licenseInfoFile);
				License.CheckNeedUpdateFinished += this.onCheckNeedUpdateFinished;
				License.EntryFinished += this.onEntryFinished;
				License.UpdateFinished += this.onUpdateFinished;
				License.Read();
				Condition = License.CheckCondition(Oem, Product, version, ref rest_days);
				try
				{
					Logger?.debugLog("read finished system informations");
				}
				catch { }
			}
			catch (Exception e)
			{
				Logger?.errorLog("Failed to read license information :" + e.Message);
			}
			finally
			{
				// Raised in finally, so listeners hear about every outcome. msg is empty on
				// success or on an exception, and names the missing system information otherwise.
				Initialized?.Invoke(this, new SealedEventArgs(msg, Condition));
			}
		}

		/// <summary>
		/// ユーザーレジストリの場所を得る
		/// </summary>
		/// <param name="oem">メーカー名</param>
		/// <param name="product">プロダクト名</param>
		/// <returns>ユーザーレジストリの場所</returns>
		internal string buildRegistFolder(string oem, string product)
		{
			// Builds <ApplicationData>\<oem>\<product>\<MachineName>\license, creating each
			// missing level, and records <ApplicationData>\<oem>\<product> as ProductPath. If the
			// per-machine license folder is missing but <product>\license exists, that folder is
			// moved into the machine folder, so its files end up in the per-machine location.
			string _ret = null;
			try
			{
				// アプリケーションデータフォルダー
				_ret = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
				_ret += System.IO.Path.DirectorySeparatorChar + oem;
				if (System.IO.Directory.Exists(_ret) == false)
				{	// 開発者フォルダーを作る
					System.IO.Directory.CreateDirectory(_ret);
				}
				// ①
				_ret += System.IO.Path.DirectorySeparatorChar + product;
				if (System.IO.Directory.Exists(_ret)==false)
				{	// Product フォルダーを作る
					System.IO.Directory.CreateDirectory(_ret);
				}
				ProductPath = _ret;
				// ②
				string folderN = _ret + System.IO.Path.DirectorySeparatorChar + licenseFolderName;
				// ③
				string machine = System.Environment.MachineName;
				// ④
				string mcLicenseP = _ret + System.IO.Path.DirectorySeparatorChar + machine;
				// ⑤
				_ret = mcLicenseP + System.IO.Path.DirectorySeparatorChar + licenseFolderName;
				if (Directory.Exists(_ret) == false)        // ⑤が無い場合
				{
					if (Directory.Exists(mcLicenseP) == false)  // ④が無い場合
					{
						Directory.CreateDirectory(mcLicenseP);
					}
					// ⑤が無く②と③がある場合は②を移動して⑤を作ります
					if (Directory.Exists(folderN) == true)  // ②が有る場合
					{
						if (Directory.Exists(_ret) == false)  // ⑤が無い場合
						{
							try
							{
								Directory.Move(folderN, _ret);  // ②を移動して⑤を作ります
							}
							catch (Exception e)
							{
								// A failed move is only logged; the folder is then created empty
								// below.
								Logger?.errorLog("Could not move license folder:"+ e.Message);
							}
						}
					}
				}
				if (Directory.Exists(_ret) == false)		// もし、⑤がなければ⑤を作ります
				{
					Directory.CreateDirectory(_ret);
				}

			}
			catch (Exception e)
			{
				// On an exception, the value _ret held at that point is returned, which can be an
				// intermediate path such as the oem folder.
				Logger?.errorLog("Could not build license folder:" + e.Message);
			}

			return _ret;
		}
		/// <summary>
		/// ライセンスの利用可能性を確認する
		/// </summary>
		/// <returns>使用可否形態</returns>
		public ELicenseCondition CheckLicense()
		{
			// rest_days and Condition are reset before checking, so a missing file, or a file
			// present while License is null, returns ELC_NOENTRY.
			ErrorMessage = null;
			rest_days = -1;
			Condition = ELicenseCondition.ELC_NOENTRY;

			if (licenseInfoFile!=null && File.Exists(licenseInfoFile))
			{
				if(License!=null)
				{
					if (License.Read()==false)
					{
						// A failed read returns ELC_INVALID without storing it, so Condition stays
						// ELC_NOENTRY.
						return ELicenseCondition.ELC_INVALID;
					}
					Condition = License.CheckCondition(Oem, Product, version, ref rest_days);
				}
			}
			else
			{
				Condition = ELicenseCondition.ELC_NOENTRY;
			}
			return Condition;
		}

		/// <summary>
		/// 有効なActivationCodeがあれば適応中のデータを返答
		/// </summary>
		/// <returns></returns>
		public string getActivationCode()
		{
			// Returns null when no license is loaded or the license has no data.
			if(License!=null && License.Data!=null)
			{
				return License.Data.ActivationCode;
			}
			return null;
		}
		/// <summary>
		/// ライセンス更新が必要かの確認
		/// </summary>
		/// <returns>true:確認要求を送信/false:送信不可</returns>
		public bool checkNeedUpdate()
		{
			bool tryUpdate = false;

			ErrorMessage = null;
			try
			{
				if (License != null)
				{
					try
					{
						Logger?.debugLog("start to try check need update");
					}
					catch { }

					// The handler removes itself after forwarding the result.
					License.CheckNeedUpdateFinished += this.onCheckNeedUpdateFinished;
					License.CheckNeedUpdate(SysInfo);
					tryUpdate = true;
				}
				else
				{
					// Failure is reported both by the false return and by an immediate
					// CheckNeedUpdateFinished with NeedUpdate false and a message, so event
					// listeners see it too.
					Logger?.errorLog("CheckNeedUpdate failed");
					tryUpdate = false;
					CheckNeedUpdateFinished?.Invoke(this, new CheckNeedUpdateEventArgs(false , "CheckNeedUpdate failed."));
				}
			}
			catch (Exception e)
			{
				Logger?.errorLog("Failed to check update msg:" + e.Message);
				tryUpdate = false;
				CheckNeedUpdateFinished?.Invoke(this, new CheckNeedUpdateEventArgs(false, "CheckNeedUpdate failed."));
			}
			return tryUpdate;
		}

		/// <summary>
		/// 更新が必要かの確認が終了した
		/// </summary>
		private void onCheckNeedUpdateFinished(object sender, CheckNeedUpdateEventArgs e)
		{
			Logger?.debugLog("finished check need update");

			// Unsubscribes and forwards the same event args, so listeners on this class see
			// exactly what LicenseInformations reported.
			this.License.CheckNeedUpdateFinished -= onCheckNeedUpdateFinished;
			CheckNeedUpdateFinished?.Invoke(this, e);
		}

		/// <summary>
		/// ライセンスキーの登録を行う
		/// </summary>
		/// <param name="activation_code">ライセンスキー</param>
		/// <param name="mail">登録メールアドレス</param>
		/// <param name="user_name">ユーザー名</param>
		public void EntryActivationCode(string activation_code, string mail, string user_name, string oldCode)
		{
			ErrorMessage = null;
			try
			{
				if (License != null)
				{
					try
					{
						Logger?.debugLog("start to try entry ac");
					}
					catch { }

					// Once License reports completion, the handler raises EntryFinished and
					// detaches itself.
					License.EntryFinished += this.onEntryFinished;
					License.EntryActivationCode(SysInfo, activation_code, mail, user_name, oldCode);
					try
					{
						Logger?.debugLog("end point of entry ac");
					}
					catch { }
				}
				else
				{
					// With no License, the failure is reported at once through EntryFinished;
					// exceptions thrown by the call are only logged.
					Logger?.errorLog("Entry failed");
					EntryFinished?.Invoke(this, new SealedEventArgs("To entry license failed.", ELicenseCondition.ELC_NOENTRY));
				}
			}
			catch (Exception e)
			{
				Logger?.errorLog("Failed to entry activation code :" + e.Message);
			}
		}

		/// <summary>
		/// （オフライン版）ライセンスキー申請文字の登録を行う
		/// </summary>
		/// <param name="activation_text">ライセンスキー申請文字</param>
		public void OfflineEntryActivationCode(string activation_text)
		{
			if (License != null)
			{
				SsCryptgram cryptgram = new SsCryptgram();

				Logger?.debugLog("start to try offline entry ac");

				// The buffer size comes from the text length through DecodeRequire. A null
				// activation_text throws here, outside any try block.
				int size = cryptgram.DecodeRequire(activation_text.Length);
				byte[] decoded = new byte[size];
				if (!cryptgram.Decode(activation_text, ref decoded))
				{
					Logger?.errorLog("Invalid text");
					EntryFinished?.Invoke(this, new SealedEventArgs("Invalid text", ELicenseCondition.ELC_NOENTRY));
					return;
				}
				// Any zero byte in the buffer becomes a space (0x20), so the string passed on
				// holds no NUL characters.
				for (int i=0;  i<size; i++)
				{
					if (decoded[i] == 0)
						decoded[i] = 0x20;
				}
				string xmlText = Encoding.UTF8.GetString(decoded);

				// Attached before the call, so a completion raised during
				// OfflineEntryActivationCode reaches onEntryFinished.
				License.EntryFinished += onEntryFinished;

				// A false return means the text could not be analyzed; it is only logged here.
				if (! License.OfflineEntryActivationCode(xmlText))
				{
					Logger?.errorLog("Cannot analyze activation text!");
					return;
				}
			}
			else
			{
				EntryFinished?.Invoke(this, new SealedEventArgs("To entry license failed.", ELicenseCondition.ELC_NOENTRY));
			}
		}

		/// <summary>
		/// ライセンスキーの登録が終了した
		/// </summary>
		private void onEntryFinished(object sender, SealedEventArgs e)
		{
			try
			{
				try
				{
					Logger?.debugLog("handled entry ac finished");
				}
				catch { }
				// Condition is set to ELC_INVALID first and then to the recomputed value, so a
				// null License, or a CheckCondition that throws, leaves it ELC_INVALID.
				this.Condition = ELicenseCondition.ELC_INVALID;
				// ErrorMessage takes whatever message the completion carried.
				ErrorMessage = e.Message;
				if (string.IsNullOrEmpty(ErrorMessage) == false)
				{
					Logger?.statementLog("License entry finished message :" + ErrorMessage);
				}
				if (License != null)
				{
					this.Condition = License.CheckCondition(Oem, Product, version, ref rest_days);
				}
				try
				{
					Logger?.debugLog("updated license condition by ac");
				}
				catch { }
			}
			catch (Exception ex)
			{
				Logger?.errorLog("License entry finished by fault :" + ex.Message);
			}
			finally
			{
				// Listeners get the original sender and args after Condition and ErrorMessage are
				// updated, and the handler detaches after notifying them.
				EntryFinished?.Invoke(sender, e);
				License.EntryFinished -= onEntryFinished;
			}
		}

		/// <summary>
		/// ライセンスキーの更新を行う
		/// </summary>
		/// <param name="activation_code">ライセンスキー</param>
		/// <param name="mail">登録メールアドレス</param>
		public void UpdateActivationCode(string activation_code, string mail, uint licenseId, ref bool init_rc)
		{
			// init_rc tells the caller whether the request passed validation. It turns false for
			// an empty code, or for one that SsActivationCode reports as not Enabled or not
			// IsContract. It stays true when License is null, even though UpdateFinished then
			// reports failure.
			init_rc = true;
			string err = "Invalid request";

			ErrorMessage = null;
			if (string.IsNullOrEmpty(activation_code))
			{
				this.ErrorMessage = err;
				init_rc = false;
			}
			else
			{
				SsActivationCode ac = new SsActivationCode(activation_code);
				if (!ac.Enabled)
				{
					this.ErrorMessage = err;
					init_rc = false;
				}
				else if (!ac.IsContract)
				{
					this.ErrorMessage = err;
					init_rc = false;
				}
			}

			if (init_rc == false)
			{
				Logger?.warningLog(ErrorMessage);
				// Rejected requests still raise UpdateFinished, synchronously and before
				// returning, with a generic failure message, while ErrorMessage holds Invalid
				// request.
				UpdateFinished?.Invoke(this, new SealedEventArgs("To update license failed", ELicenseCondition.ELC_NOENTRY));
				return;
			}

			try
			{
				if (this.License != null)
				{
					try
					{
						Logger?.debugLog("start to update ac");
					}
					catch { }

					// The handler raises UpdateFinished and detaches itself once License reports
					// completion.
					License.UpdateFinished += onUpdateFinished;
					License.UpdateActivationCode(SysInfo, activation_code, mail, licenseId);
					try
					{
						Logger?.debugLog("end point of updating ac");
					}
					catch { }
				}
				else
				{
					Logger?.errorLog("Update license failed");
					UpdateFinished?.Invoke(this, new SealedEventArgs("To update license failed", ELicenseCondition.ELC_NOENTRY));
				}
			}
			catch (Exception e)
			{
				Logger?.errorLog("Failed to update activation code :"+ e.Message);
			}
		}

		/// <summary>
		/// （オフライン版）ライセンスキーの更新を行う
		/// </summary>
		/// <param name="activation_text">ライセンスキー申請文字</param>
		public void OfflineUpdateActivationCode(string activation_text)
		{
			if (License != null)
			{
				SsCryptgram cryptgram = new SsCryptgram();

				Logger?.debugLog("start to try offline update ac");

				// Decoding follows OfflineEntryActivationCode: the buffer is sized by
				// DecodeRequire, zero bytes become spaces, and failures go to UpdateFinished
				// instead of EntryFinished.
				int size = cryptgram.DecodeRequire(activation_text.Length);
				byte[] decoded = new byte[size];
				if (!cryptgram.Decode(activation_text, ref decoded))
				{
					Logger?.errorLog("Invalid text");
					UpdateFinished?.Invoke(this, new SealedEventArgs("Invalid text", ELicenseCondition.ELC_NOENTRY));
					return;
				}
				for (int i = 0; i < size; i++)
				{
					if (decoded[i] == 0)
						decoded[i] = 0x20;
				}
				string xmlText = Encoding.UTF8.GetString(decoded);

				License.UpdateFinished += onUpdateFinished;

				if (!License.OfflineUpdateActivationCode(xmlText))
				{
					Logger?.errorLog("Cannot analyze activation text!");
					return;
				}
			}
			else
			{
				UpdateFinished?.Invoke(this, new SealedEventArgs("To update license failed", ELicenseCondition.ELC_NOENTRY));
			}
		}

		/// <summary>
		/// ライセンス更新が終了した
		/// </summary>
		private void onUpdateFinished(object sender, SealedEventArgs e)
		{
			try
			{
				try
				{
					Logger?.debugLog("handled updating ac finished");
				}
				catch { }

				// As in onEntryFinished, ErrorMessage is stored first, then Condition is reset to
				// ELC_INVALID and recomputed.
				ErrorMessage = e.Message;
				if (string.IsNullOrEmpty(ErrorMessage) == false)
				{
					Logger?.statementLog("License update finished message :" + ErrorMessage);
				}
				Condition = ELicenseCondition.ELC_INVALID;
				if (License != null)
				{
					Condition = License.CheckCondition(Oem, Product, version, ref rest_days);
				}
			}
			catch (Exception ex)
			{
				Logger?.errorLog("License update finished by fault :" + ex.Message);
			}
			finally
			{
				// Unlike onEntryFinished, the handler detaches before notifying listeners.
				License.UpdateFinished -= onUpdateFinished;
				UpdateFinished?.Invoke(sender, e);
			}
		}

		/// <summary>
		/// ローカルに蓄えられているライセンス情報を消去する
		/// <para>動作環境で使用不可能になる</para>
		/// </summary>
		/// <returns></returns>
		internal bool ClearLocalLicense()
		{
			// License clears the local data first. rest_days, ErrorMessage and Condition are reset
			// whatever it returns, and the change to ELC_NOENTRY raises ConditionChanged if the
			// condition was different.
			bool rc = License.ClearLocalLicense();
			rest_days = -1;
			ErrorMessage = null;
			this.Condition = ELicenseCondition.ELC_NOENTRY;

			return rc;
		}
	}
}
