/*
 * Holds licence and version data as plain property bags. InformationBase carries a major and minor
 * version and a last-update time. LicenseInfo is a flat licence snapshot that COM clients can
 * read. It is filled from defaults, from another LicenseInfo or from a LicenseInformation. Both
 * copying constructors derive RunType from Enabled, and the LicenseInformation one also asks its
 * source for the condition.
 */
using SsSettings;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

using ELicenseCondition = Sealed.Sealed.ELicenseCondition;

namespace Sealed
{
    [Serializable]
    public class InformationBase
    {
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public DateTime LastUpdate { get; set; } = DateTime.MinValue;

        public InformationBase(int major, int minor)
        {
            this.MajorVersion = major;
            this.MinorVersion = minor;
        }
    }

    /// <summary>
    /// AutoDual makes COM generate a dual interface from the public members, so reordering or
    /// removing properties changes that interface's layout for COM callers.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class LicenseInfo
    {
        public bool Enabled { get; set; }
        public ELicenseCondition Condition { get; set; }
        public ELicenseType Type { get; set; }
        public ELicenseType RunType { get; set; }
        public string ActivationCode { get; set; }
        public EPeriod Period { get; set; }
        public DateTime LimitDate { get; set; }
        public string Name { get; set; }
        public string Mail { get; set; }
        public bool Master { get; set; }
        public bool SettingLock { get; set; }
        public string FixedFields { get; set; }
        public string Settings { get; set; }

        /// <summary>
        /// These defaults describe an empty, invalid licence. The null branch of the
        /// LicenseInformation constructor repeats them, so keep the two in step.
        /// </summary>
        public LicenseInfo()
        {
            Enabled = false;
            Condition = ELicenseCondition.ELC_INVALID;
            Type = ELicenseType.ELT_UNKNOWN;
            RunType = ELicenseType.ELT_UNKNOWN;
            ActivationCode = null;
            Period = EPeriod.PERIOD_NONE;
            LimitDate = DateTime.MinValue;
            Name = null;
            Mail = null;
            Master = false;
            SettingLock = false;
            FixedFields = null;
            Settings = null;
        }

        public LicenseInfo(LicenseInfo src)
        {
            Enabled = src.Enabled;
            Condition = src.Condition;
            Type = src.Type;
            // RunType is recomputed, not copied. For example, Enabled=false with Type=ELT_PERSONAL
            // gives ELT_UNKNOWN, whatever src.RunType holds.
            RunType = (ELicenseType)(Enabled ? Type : ELicenseType.ELT_UNKNOWN);
            ActivationCode = src.ActivationCode;
            Period = src.Period;
            LimitDate = src.LimitDate;
            Name = src.Name;
            Mail = src.Mail;
            Master = src.Master;
            SettingLock = src.SettingLock;
            FixedFields = src.FixedFields;
            Settings = src.Settings;
        }

        public LicenseInfo(LicenseInformation src)
        {
            // A null source gives the same empty, invalid licence as the parameterless constructor
            // instead of throwing.
            if (src == null)
            {
                Enabled = false;
                Condition = ELicenseCondition.ELC_INVALID;
                Type = ELicenseType.ELT_UNKNOWN;
                RunType = ELicenseType.ELT_UNKNOWN;
                ActivationCode = null;
                Period = EPeriod.PERIOD_NONE;
                LimitDate = DateTime.MinValue;
                Name = null;
                Mail = null;
                Master = false;
                SettingLock = false;
                FixedFields = null;
                Settings = null;
            }
            else
            {
                // Only filled in by CheckCondition through ref; the value is not kept after the
                // call.
                int nLicExpDays = -1;
                Enabled = src.Enabled;
                Type = src.Type;
                RunType = (ELicenseType)(Enabled ? Type : ELicenseType.ELT_UNKNOWN);
                ActivationCode = src.ActivationCode;
                Period = src.Period;
                LimitDate = src.LimitDate;
                Name = src.Name;
                Mail = src.Mail;
                Master = src.Master;
                SettingLock = src.SettingLock;
                FixedFields = src.FixedFields;
                Settings = src.Settings;
                // Condition comes from CheckCondition's result rather than a copied field, and is
                // set after every other property.
                Condition = src.CheckCondition(ref nLicExpDays);
            }
        }
    }
}
