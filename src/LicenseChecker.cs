/*
 * Wraps a Sealed license object built from OEM and product identity, sets up a size-limited
 * information log in its registration folder, and re-raises its events under this class. Check
 * runs a blocking first-time license sync behind a modal dialog, then on later calls only copies
 * the current license data, with Initializing turning away calls made while that sync runs. Entry,
 * update and need-update requests each attach a one-shot handler to the Sealed object before
 * starting. The handler detaches itself and forwards the result, and for entry and update it first
 * refreshes the condition. Messages written to the information log can be read back through
 * peekInformation, and version checks run AddinVersionChecker on a thread that is joined at once.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Reflection;

using Seal.DesignPattern;
using Seal.Scoal;
using Seal.Slogger;
using Seal.STranslator;
using Seal.Win32;

using Sealed;



using ELicenseCondition = Sealed.Sealed.ELicenseCondition;
using SealedEventHandler = Sealed.Sealed.SealedEventHandler;

namespace Sealed {

    //--------------------------------------------------------------
    // 機　能： LicenseCheckerクラス
    //--------------------------------------------------------------
    public class LicenseChecker {
        /// <summary>
        /// Set only while Check performs its first sync; another Check arriving meanwhile, for
        /// instance from a message handled while the modal dialog is open, gets false and an empty
        /// info instead of starting a second sync.
        /// </summary>
        internal volatile bool Initializing;

        /// <summary>
        /// Joined with Checker.RegistFolder in the constructor to form the information log path.
        /// </summary>
        internal String InformationLogFileNode = "display.info";

        internal SscLogger Logger;

        /// <summary>
        /// Kept alongside InformationLogger because peekInformation reads the last line through the
        /// adapter directly.
        /// </summary>
        internal SscKeepLastLimitLogFileAdapter InfomationLogAdapter;

        internal SscLogger InformationLogger;


        /// <summary>
        /// Snapshot of whatever info Check ends with, refreshed in its finally block on every call,
        /// including failing ones.
        /// </summary>
        internal LicenseInfo previousLicenseInfo;

        /// <summary>
        /// Static, so the embedded Japanese text is appended once per process for all instances; it
        /// is set only after the content was appended.
        /// </summary>
        private static bool attachedSealedJa;


        //==============================================================
        // イベント宣言
        //==============================================================
        public event SealedEventHandler Initialized;

        /// <summary>
        /// Raised when Checker reports its need-update result, through the one-shot handler
        /// attached in CheckNeedUpdate.
        /// </summary>
        public event LicenseInformations.SealedCheckUpdateHandler CheckNeedUpdateFinished;

        public event SealedEventHandler EntryFinished;

        public event SealedEventHandler UpdateFinished;

        public event SealedEventHandler ConditionChanged;

        public event SealedEventHandler InformationChanged;

        //==============================================================
        // プロパティ宣言
        //==============================================================

        internal Sealed Checker { get; private set; }

        /// <summary>
        /// Becomes true at the start of SyncUpdate, before the dialog opens, so after the first
        /// sync attempt, whether it succeeded or not, Check only copies the current license data.
        /// </summary>
        internal bool InitializeFinished { get; private set; }

        //==============================================================
        // メソッド宣言
        //==============================================================

        public string ORDER_URL { get; set; }
        public string UPDATE_URL { get; set; }

        /// <summary>
        /// {0} is replaced by Checker.Product in the constructor.
        /// </summary>
        private string order_url_format = "https://vendor.example/mdse/{0}/order.html";
        private string update_url_format = "https://vendor.example/users/{0}/index.html";
        public LicenseChecker(String oem,
                              String oem_key,
                              String product,
                              String product_key,
                              Version ver,
                              SscLogger logger = null) {
            // Checker must be created before the log path and URLs, which read its RegistFolder
            // and Product.
            Logger = logger;
            Checker = new Sealed(oem, oem_key, product, product_key, ver, logger);
            string logFile = WinFunc.MakePath(null, Checker.RegistFolder, InformationLogFileNode, null);
            InfomationLogAdapter = new SscKeepLastLimitLogFileAdapter(logFile, 5120L, 10240L);
            InformationLogger = new SscLogger(InfomationLogAdapter);

            InitializeFinished = false;

            previousLicenseInfo = new LicenseInfo();
            // Forwards Checker's condition changes through onConditionChanged for this object's
            // whole lifetime.
            Checker.ConditionChanged += onConditionChanged;

            ORDER_URL = string.Format(this.order_url_format, Checker.Product);
            UPDATE_URL = string.Format(this.update_url_format, Checker.Product);
        }

        public Sealed getSealed() {
            return Checker;
        }

        public void setTranslator(XmlTranslator translator) {
            // set Translator
            if (Checker == null) return;

            // Returns early when Checker is null or ends up without a translator. A failed or
            // absent resource leaves attachedSealedJa false, so the next call tries again.
            Checker.setTranslator(translator);
            if (Checker.Translator == null) return;

            if (attachedSealedJa) return;

            try {
                // The resource is looked up in the assembly loaded by the name "Sealed"; a null
                // stream simply skips the append.
                using (Stream stream = Assembly.Load("Sealed").GetManifestResourceStream("Sealed.Files.Sealed.ja")) {
                    if (stream != null) {
                        using (StreamReader reader = new StreamReader(stream)) {
                            string content = reader.ReadToEnd();
                            if (content != null) {
                                Checker.Translator.Append(content);
                                attachedSealedJa = true;
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                // Load or read failures are only logged, so a missing Japanese table never stops
                // the caller.
                Logger?.errorLog(ex.Message);
            }
        }

        public SystemInformation getSystemInformation() {
            return (new SystemInformation());
        }

        public bool Check(ref LicenseInfo info) {
            bool ret = true;
            bool checkLicense = false;

            try {
                // Three paths: after the first sync, copy Checker's license data; during it,
                // return false; otherwise run the sync now. The Enabled adjustment below applies
                // to whichever info results.
                if (InitializeFinished == true) {
                    // 二回目以降は状態を返すだけで良い。
                    info = new LicenseInfo(Checker.License.Data);
                } else if (Initializing == true) {
                    // info is a ref argument, so an object the caller already passed is kept as
                    // is; only null is replaced.
                    if (info == null) {
                        info = new LicenseInfo();
                    }
                    ret = false;
                } else {
                    // 初回の状態取得の場合
                    this.Initializing = true;
                    bool updated = false;
                    Logger?.statementLog("Start to sync update");
                    // Blocks until the sync dialog closes; ret is true only when the updater
                    // finished with OK.
                    ret = SyncUpdate(out updated);
                    Logger?.statementLog("End of sync update");
                    info = new LicenseInfo(Checker.License.Data);

                    // Initialized fires before Initializing is cleared, so a Check made from its
                    // handler still sees the sync as running.
                    if (Initialized != null) {
                        Initialized(this, new SealedEventArgs(null, info.Condition));
                    }
                    this.Initializing = false;

                    checkLicense = true;
                }

                // enabled: ライセンスが有効かどうか
                // ライセンスが無効の場合はすべて無効にする
                if (info.Enabled) {
                    // Only the call that ran the sync logs the remaining-days notice, so it
                    // appears once per instance.
                    if (checkLicense) {
                        // 終了日数に近づいているのをお知らせ
                        display_restdays(info);
                    }

                    // 期限切れ/期間切れだったら、無効にする
                    if (info.Period != 0) {
                        // With a nonzero Period, any condition other than ELC_ENOUGH or
                        // ELC_EXPIRING forces the returned info to disabled.
                        if (info.Condition != ELicenseCondition.ELC_ENOUGH &&
                            info.Condition != ELicenseCondition.ELC_EXPIRING) {
                            info.Enabled = false;
                        }
                    }
                }
                return (ret);
            } catch (Exception ex) {
                Logger?.errorLog(ex.Message);
                return (false);
            } finally {
                // 状態を保存して、イベントを投げる
                previousLicenseInfo = new LicenseInfo(info);

                // Raised only after the first-sync path, carrying Checker's current condition.
                if (checkLicense) {
                    ConditionChanged?.Invoke(this, new SealedEventArgs(null, Checker.Condition));
                }
            }
        }

        private void display_restdays(LicenseInfo info) {
            // Trial licenses always log the notice. Enabled licenses with the PERIOD_END flag log
            // at 30, 20 and 10 days left and daily from 5 to 0; e.g. 20 logs, 15 does not, 3 does.
            // The text is only logged, and InformationChanged is not raised.
            int restDays = Checker.RestDays;

            bool display = false;
            if (info.Type == ELicenseType.ELT_TRIAL) {
                // 試用版の時は残日数を表示する。
                display = true;
            }

            if (info.Enabled) {
                if ((info.Period & EPeriod.PERIOD_END) != 0) {
                    if (10 <= restDays && restDays <= 30 && restDays % 10 == 0) {
                        // 10日前から 30 日前の間の10日置き（30、20、10）に通知
                        display = true;
                    } else if (0 <= restDays && restDays <= 5) {
                        // 5日前から当日までは毎日通知
                        display = true;
                    }
                }
            }

            if (display == true) {
                string infoText = string.Format(tr("License expiration date is the remaining {0} days."), restDays);
                InformationLogger.put(infoText);
            }
        }

        /// <summary>
        /// With no translator set, the text comes back unchanged.
        /// </summary>
        internal string tr(string text) {
            if (Checker.Translator != null) {
                text = Checker.Translator.tr(text);
            }

            return (text);
        }

        private bool SyncUpdate(out bool updated) {
            // Set first, so that Check never starts a second sync once this one has begun.
            InitializeFinished = true;

            LicenseUpdater updater = new LicenseUpdater(this);

            // The updater is handed to a modal form, and its WorkerResult and Updated are read
            // once ShowDialog returns.
            FormSyncExecuter form = new FormSyncExecuter(updater, this.tr("Processing..."), this.tr("Now checking license"));
            form.ShowDialog();

            MessageWorker.EWorkerResult result = updater.WorkerResult;
            if (result != MessageWorker.EWorkerResult.OK) {
                string errmsg = updater.ErrorMessage;
                if (String.IsNullOrEmpty(errmsg)) {
                    // A fixed fallback message is used when the updater gives no error text, and
                    // either one is translated before it is logged.
                    errmsg = "Failed to update license";
                }
                errmsg = this.tr(errmsg);
                Logger?.errorLog(errmsg);
            }

            updated = updater.Updated;
            return (result == MessageWorker.EWorkerResult.OK);
        }

        public bool CheckNeedUpdate() {	// ライセンス，ダウンロード状態によって、ダウンロードが必要かチェック
            // The handler removes itself when it fires, so each call gets one notification; the
            // return value comes straight from Checker.
            Checker.CheckNeedUpdateFinished += this.checkNeedUpdateFinished;
            return (Checker.checkNeedUpdate());
        }
        private void checkNeedUpdateFinished(object sender, CheckNeedUpdateEventArgs e) {
            Checker.CheckNeedUpdateFinished -= this.checkNeedUpdateFinished;
            CheckNeedUpdateFinished?.Invoke(sender, e);
        }

        public void EntryActivationCode(string activation_code, string mail, string user_name, string oldCode) {
            // One-shot subscription, removed again in onEntryFinished.
            Checker.EntryFinished += this.onEntryFinished;
            Checker?.EntryActivationCode(activation_code, mail, user_name, oldCode);
        }

        public void OfflineEntryActivationCode(string response) {
            Checker.EntryFinished += this.onEntryFinished;
            Checker?.OfflineEntryActivationCode(response);
        }

        private void onEntryFinished(object sender, SealedEventArgs e) {
            Checker.EntryFinished -= this.onEntryFinished;
            // The condition is recomputed after entry, so EntryFinished subscribers see the new
            // state. An empty Message is treated as success and posts a notice.
            e.Condition = Checker.CheckLicense();

            EntryFinished?.Invoke(sender, e);

            if (string.IsNullOrEmpty(e.Message)) {
                // エラーが入っていない場合は、正常に終了したと考える
                postInformation(this.tr("Finished to entry license"));
            }
        }

        public void UpdateActivationCode(string activation_code, string mail) {
            bool offline = true;
            // Uses the LicenseId of the license Checker currently holds.
            uint licenseId = this.Checker.License.Data.LicenseId;

            // One-shot subscription, removed again in onUpdateFinished, which follows the same
            // refresh, forward and notify steps as onEntryFinished.
            Checker.UpdateFinished += this.onUpdateFinished;
            Logger?.statementLog("start to update...");
            Checker.UpdateActivationCode(activation_code, mail, licenseId, ref offline);
        }

        public void OfflineUpdateActivationCode(string response) {
            Checker.UpdateFinished += this.onUpdateFinished;
            Checker.OfflineUpdateActivationCode(response);
        }

        private void onUpdateFinished(object sender, SealedEventArgs e) {
            Checker.UpdateFinished -= this.onUpdateFinished;

            // Refreshes the condition before UpdateFinished is raised, so its subscribers see the
            // post-update state.
            e.Condition = Checker.CheckLicense();

            Logger?.statementLog("finished to update...");

            UpdateFinished?.Invoke(sender, e);

            if (string.IsNullOrEmpty(e.Message)) {
                // エラーが入っていない場合は、正常に終了したと考える
                postInformation(this.tr("Finished to updated license"));
            }
        }

        public bool ClearLocalLicense() {
            return (Checker.ClearLocalLicense());
        }

        public void postInformation(string msg) {
            // Logs the message and then notifies listeners together with Checker's current
            // condition.
            InformationLogger.put(msg);
            InformationChanged?.Invoke(this, new SealedEventArgs(msg, Checker.Condition));
        }

        public string peekInformation() {
            // Returns the last line the log adapter holds, which is the most recent message posted
            // or logged.
            return (InfomationLogAdapter.lastLine());
        }

        public bool CheckActivationCodeString(string ac, string mail) {

            // Checks an activation code locally. A disabled code fails. A non-contract code also
            // needs a mail whose mailLockValue equals the code's ContractId. A contract code
            // passes without a mail.
            SsActivationCode act_data = new SsActivationCode(ac);
            if (act_data.Enabled == false) {
                return false;
            }

            if (!act_data.IsContract) {
                if (string.IsNullOrEmpty(mail)) {
                    return false;
                } else if (SsActivationCode.mailLockValue(mail) != act_data.ContractId) {
                    return false;
                }
            }

            return true;
        }

        private void onConditionChanged(Object sender, SealedEventArgs e) {
            // LicenseChecker からイベントを発行する
            ConditionChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Logs the remaining-days text without raising InformationChanged; form_params is not
        /// read.
        /// </summary>
        private void disp_restdays(SealedFormParams form_params, int days) {
            string msg = string.Format(tr("License expiration date is the remaining {0} days."), days);
            InformationLogger.put(msg);
        }

        private void disp_need_update(SealedFormParams form_params) {
            string msg = tr("You should update your license.");
            InformationLogger.put(msg);
        }
        public void VersionCheckSettings(string app_name, int branch) {
            // The checker object is not kept after SetPeriodicFlag is called on it.
            AddinVersionChecker avc = new AddinVersionChecker(this.Checker, app_name, branch);
            avc.SetPeriodicFlag();
        }
        /// <summary>
        /// The check runs on a new thread that is joined at once, so the caller still blocks;
        /// exceptions thrown inside the thread are caught and logged there.
        /// </summary>
        public bool CheckVersion(string app_name, int branch, bool periodic, out EVersionCheckResult result) {
            // Captured by the thread lambda; if the check throws before assigning them, the call
            // returns false and ERROR.
            bool rc = false;
            EVersionCheckResult res_tmp = EVersionCheckResult.ERROR;
            try {
                System.Threading.Thread th = new System.Threading.Thread(
                    () => {
                        try {
                            AddinVersionChecker avc = new AddinVersionChecker(this.Checker, app_name, branch);
                            rc = avc.Check(periodic, out res_tmp);
                        } catch(Exception ex) {
                            Logger?.errorLog("Version check exception occured :" + ex.Message);
                        }
                    }
                );
                th.Start();
                // Join makes the thread's writes to rc and res_tmp visible before they are read.
                th.Join();
            } catch(Exception ex) {
                Logger?.errorLog("Version check exception occured :" + ex.Message);
            }
            result = res_tmp;
            return rc;
        }
    }
}
