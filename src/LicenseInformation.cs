/*
 * Holds a serializable license record and evaluates it for the current computer. CheckCondition
 * runs its checks in a fixed order: activation code present, parsed code and record both enabled,
 * mail address present, mail lock value for non-contract codes, this computer's name against the
 * machine list through checkMachine, and then the expiry date. Most failures return at once. The
 * machine result is kept and only adjusted by the expiry step. The parsed activation code is
 * cached in static fields shared by every instance. MachineInfo is one entry of the machine list.
 */
using System;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;

using Seal.DesignPattern;

using SsSettings;

using ELicenseCondition = Sealed.Sealed.ELicenseCondition;

namespace Sealed {
    //--------------------------------------------------------------
    // 機　能： LicensInformationクラス
    //--------------------------------------------------------------

    [Serializable]
    public class MachineInfo {
        public int Number { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Deleted entries do not count toward the seat total in checkMachine, but a deleted entry
        /// whose name matches makes the check return ELC_NGMACHINE.
        /// </summary>
        public bool Deleted { get; set; }

        public MachineInfo() {
            Number = 0;
            Name = "";
            Deleted = false;
        }
        public MachineInfo(int number, string name, bool deleted) {
            Number = number;
            Name = name;
            Deleted = deleted;
        }
    }

    [Serializable]
    public class LicenseInformation : InformationBase {

        /// <summary>
        /// Together with activaton_data this caches the last parsed activation code across all
        /// instances, so CheckCondition rebuilds SsActivationCode only when the code string differs
        /// from the one last parsed.
        /// </summary>
        private static string prev_activation_code = null;
        private static SsActivationCode activaton_data = null;

        /// <summary>
        /// Hides the base constant and is excluded from XML; both version numbers are passed to the
        /// base constructor.
        /// </summary>
        [XmlIgnore]
        public new const int CurrentMajorVersion = 1;

        [XmlIgnore]
        public new const int CurrentMinorVersion = 1;

        public string ActivationCode { get; set; }

        public ELicenseType Type { get; set; } = ELicenseType.ELT_UNKNOWN;

        public uint Addins { get; set; }

        public string SubKey { get; set; }

        /// <summary>
        /// Selects how CheckCondition treats LimitDate: PERIOD_END and PERIOD_PERIOD are compared
        /// with today's UTC date, while PERIOD_START and any other value skip the date check.
        /// </summary>
        public EPeriod Period { get; set; }

        public System.DateTime LimitDate { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Number of seats; zero makes checkMachine report ELC_NEEDDOWNLOAD before the list is
        /// looked at.
        /// </summary>
        public int Machines { get; set; } = 1;

        public uint LicenseId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// CheckCondition reads an empty value as a license not yet downloaded; otherwise, for
        /// non-contract codes, it supplies the lock value.
        /// </summary>
        public string Mail { get; set; }

        public string OldLicenseCode { get; set; }

        /// <summary>
        /// CheckCondition sets this to false once it finds an expired date, so later calls stop at
        /// step 3 with ELC_NOENTRY.
        /// </summary>
        public bool Enabled { get; set; }

        public bool Master { get; set; }

        public bool SettingLock { get; set; }

        public List<MachineInfo> MachineNames { get; set; }

        public string FixedFields { get; set; }

        public string Settings { get; set; }

        public LicenseInformation()
            : base(LicenseInformation.CurrentMajorVersion, LicenseInformation.CurrentMinorVersion) {
        }

        /// <summary>
        /// Maps a license type to an English display name; any value not listed, including
        /// ELT_UNKNOWN, falls to the default text.
        /// </summary>
        public static string LicenseTypeName(ELicenseType type) {
            string rc = "";

            switch (type) {
                case ELicenseType.ELT_FREEWARE:
                    rc = "Free license";
                    break;
                case ELicenseType.ELT_TRIAL:
                    rc = "Trial license";
                    break;
                case ELicenseType.ELT_PERSONAL:
                    rc = "Personal license";
                    break;
                case ELicenseType.ELT_PROFESSIONAL:
                    rc = "Professional license";
                    break;
                case ELicenseType.ELT_ENTERPRISE:
                    rc = "Enterprise license";
                    break;
                case ELicenseType.ELT_CUSTOM:
                    rc = "Custom license";
                    break;
                default:
                    rc = "License is not entried";
                    break;
            }

            return rc;
        }

        /// <summary>
        /// Evaluates the license for this computer; days receives the remaining days, or -1 once
        /// expired, and keeps its value when an earlier step returns or the period is not
        /// date-limited.
        /// </summary>
        internal ELicenseCondition CheckCondition(ref int days) {
            // 1. ライセンスが入力されているかどうか
            if (string.IsNullOrEmpty(this.ActivationCode)) {
                return (ELicenseCondition.ELC_NOENTRY);
            }

            // String.Compare is case-sensitive here, so a code that differs only in letter case is
            // parsed again.
            if (activaton_data == null || prev_activation_code == null ||
                string.Compare(this.ActivationCode, prev_activation_code) != 0) {
                activaton_data = new SsActivationCode(this.ActivationCode);
                prev_activation_code = String.Copy(this.ActivationCode);
            }
            // 2. ライセンスが有効かどうか
            if (activaton_data.Enabled == false) {
                return (ELicenseCondition.ELC_NOENTRY);
            }

            // 3. ライセンスが有効かどうか
            if (this.Enabled == false) {
                return (ELicenseCondition.ELC_NOENTRY);
            }

            // 4. ライセンスがダウンロードされているかどうか
            if (String.IsNullOrEmpty(this.Mail)) {
                // メールアドレスが空はダウンロードされていないと見なす
                return (ELicenseCondition.ELC_NEEDDOWNLOAD);
            }

            // 5. ロックされているかどうか
            if (!activaton_data.IsContract) {
                // メールアドレスがロック対象になっている場合
                uint stat_code = activaton_data.ContractId;
                // For non-contract codes the contract id must equal the lock value computed from
                // the mail address; any mismatch gives ELC_INVALID.
                uint lock_code = SsActivationCode.mailLockValue(this.Mail);
                if (stat_code != lock_code) {
                    return (ELicenseCondition.ELC_INVALID);
                }
            }

            // 6. マルチライセンスで正しい台数でインストールされているか
            bool isFreeOrTrial = !activaton_data.IsContract;
            string machine = System.Environment.MachineName;

            // The machine result is computed first and then only adjusted by the expiry step, so a
            // machine failure such as ELC_MULTIPLE is never replaced by an expiry status.
            ELicenseCondition machine_rc = checkMachine(machine, isFreeOrTrial);
            var now = DateTime.UtcNow;

            // 7. 有効期限切れチェック
            switch (this.Period) {
                case EPeriod.PERIOD_START:              // 起算型
                    break;
                case EPeriod.PERIOD_END:                // 固定型
                case EPeriod.PERIOD_PERIOD:             // 期間型

                    // Only calendar dates are compared, with today taken in UTC; a limit date
                    // equal to today still passes, with 0 days left.
                    if (this.LimitDate.Date < now.Date) {
                        // 日をまたいで異なっていれば、Exceededとする
                        // 残り日数(負数)
                        days = -1;
                        if (machine_rc == ELicenseCondition.ELC_ENOUGH || machine_rc == ELicenseCondition.ELC_EXPIRING) {
                            machine_rc = ELicenseCondition.ELC_EXPIRATION;

                            // 通常は、この時点でライセンスを無効にしておく
                            Enabled = false;
                        }
                    } else {

                        // 残り日数
                        TimeSpan ts = this.LimitDate.Date - now.Date;
                        // For example, a limit 20 days after today gives days = 20, which is below
                        // 31, so ELC_ENOUGH becomes ELC_EXPIRING; 31 days or more leaves the
                        // machine result unchanged.
                        days = ts.Days;

                        if (days < 31) { // 31日未満なら期限間近にしておく
                            if (machine_rc == ELicenseCondition.ELC_ENOUGH) {
                                machine_rc = ELicenseCondition.ELC_EXPIRING;
                            }
                        }
                    }

                    break;
            }

            return (machine_rc);
        }

        /// <summary>
        /// Checks this computer's name against the machine list; when isFreeOrTrial is true, a name
        /// that is not found still yields ELC_ENOUGH.
        /// </summary>
        private ELicenseCondition checkMachine(string machine, bool isFreeOrTrial) {
            if (this.Machines == 0) {
                return (ELicenseCondition.ELC_NEEDDOWNLOAD);
            }

            if (isFreeOrTrial == false) {
                // フリー/トライアルではないのに名前が無い時
                if (this.MachineNames == null) {
                    return (ELicenseCondition.ELC_NOMACHINE);
                }
            }

            int nactual = 0;

            // Names are compared without regard to case, and the first matching entry decides: a
            // live entry gives ELC_ENOUGH and a deleted one gives ELC_NGMACHINE. Only live entries
            // are counted in nactual.
            foreach (MachineInfo info in this.MachineNames) {
                if (info.Deleted == false) {
                    nactual++;
                    if (String.Compare(info.Name, machine, true) == 0) {
                        // コンピュータ名が一致している
                        return (ELicenseCondition.ELC_ENOUGH);
                    }
                }else {
                    if (String.Compare(info.Name, machine, true) == 0) {
                        // コンピュータ名が削除されている
                        return (ELicenseCondition.ELC_NGMACHINE);
                    }
                }
            }

            // With Machines = 3 and two live entries, a contract license returns ELC_NOMACHINE
            // because a seat is still free for this name; with three live entries it falls through
            // to ELC_MULTIPLE.
            if (nactual < this.Machines) {
                // 登録されているライセンス数より少ない
                if (isFreeOrTrial == false) {
                    return (ELicenseCondition.ELC_NOMACHINE);
                }
            }

            // 名前が登録されていない
            if (isFreeOrTrial == false) {
                return (ELicenseCondition.ELC_MULTIPLE);
            }

            return (ELicenseCondition.ELC_ENOUGH);
        }
    }
}
