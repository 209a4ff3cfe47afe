using System;
using System.Xml.Serialization;
namespace Sealed
{
    [Serializable]
    public class SystemInformation
    {
        [XmlIgnore]
        private const int CurrentMajorVersion = 2;

        [XmlIgnore]
        private const int CurrentMinorVersion = 0;

        /// <summary>
        /// 最終アップデート日付
        /// </summary>
        public DateTime LastUpdate { get; } = new DateTime(2022, 11, 27);

        public int MinorVersion { get; set; } = 0;

        public int MajorVersion { get; set; } = CurrentMajorVersion;

        public string EntryLicenseURL { get; } = "https://license.example/license/bin/entry_license.cgi";

        public string UpdateLicenseURL { get; } = "https://license.example/license/bin/update_license.cgi";

        public string CheckUpdateURL { get; } = "https://license.example/license/bin/check_update.cgi";

        public string QueryInformationURL { get; } = "https://license.example/license/bin/query_information.cgi";

        public string RegistSettingsURL { get; } = "https://license.example/license/bin/setting_lock_regist.cgi";

        public string CheckNeedUpdateSettingsURL { get; } = "https://license.example/license/bin/setting_lock_check_update.cgi";

        public string UpdateSettingsURL { get; } = "https://license.example/license/bin/setting_lock_load.cgi";

        public string Offline_LicenseURL { get; } = "https://license.example/license/sealed.html";

        public string CheckVersionURL { get; } = "https://license.example/license/bin/check_version.cgi";
    }
}
