/*
 * Supplies version numbers, a fixed update date and a set of server URLs, each formed by appending
 * a path to one root address that an environment variable can replace.
 */
using System;
using System.Xml.Serialization;
namespace Sealed
{
    /// <summary>
    /// XmlSerializer writes and reads back only public read-write properties, so MajorVersion and
    /// MinorVersion round-trip, while the get-only date and URLs always come from their
    /// initializers.
    /// </summary>
    [Serializable]
    public class SystemInformation
    {
        [XmlIgnore]
        private const int CurrentMajorVersion = 2;

        [XmlIgnore]
        private const int CurrentMinorVersion = 0;

        // SEALED_SERVER_ROOT, when set, takes the place of the maker's server root in every URL.
        private static readonly string Root = Environment.GetEnvironmentVariable("SEALED_SERVER_ROOT") ?? "https://license.example/license/";

        /// <summary>
        /// 最終アップデート日付
        /// </summary>
        public DateTime LastUpdate { get; } = new DateTime(2022, 11, 27);

        public int MinorVersion { get; set; } = 0;

        /// <summary>
        /// Defaults to CurrentMajorVersion until a deserialized value replaces it.
        /// </summary>
        public int MajorVersion { get; set; } = CurrentMajorVersion;

        /// <summary>
        /// Root is read once, when the type is first used, and the paths are appended with no
        /// separator, so a root set through SEALED_SERVER_ROOT must end with a slash.
        /// </summary>
        public string EntryLicenseURL { get; } = Root + "bin/entry_license.cgi";

        public string UpdateLicenseURL { get; } = Root + "bin/update_license.cgi";

        public string CheckUpdateURL { get; } = Root + "bin/check_update.cgi";

        public string QueryInformationURL { get; } = Root + "bin/query_information.cgi";

        public string RegistSettingsURL { get; } = Root + "bin/setting_lock_regist.cgi";

        public string CheckNeedUpdateSettingsURL { get; } = Root + "bin/setting_lock_check_update.cgi";

        public string UpdateSettingsURL { get; } = Root + "bin/setting_lock_load.cgi";

        public string Offline_LicenseURL { get; } = Root + "sealed.html";

        public string CheckVersionURL { get; } = Root + "bin/check_version.cgi";
    }
}
