/*
 * Checks a server for a newer release of the add-in and, with the user's consent, downloads,
 * verifies and runs its installer. Check is the entry point: it reads persisted settings (periodic
 * flag and last check date) to decide whether to run, records today as the check date, and then
 * calls QueryCurrentVersion. That method POSTs the product identity through XmlHttpWebRequest and
 * passes the XML reply to tryDeserialize. The parsed ProductVersionInformation is shared state
 * that Check later reads for the version comparison, download URL, file name and MD5. ErrorMessage
 * is likewise shared, set by the query, download and installer steps and read by Check when it
 * logs failures.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;

using Seal.General;
using Seal.Slogger;

namespace Sealed
{
    /// <summary>
    /// One instance serves one parent; the constructor captures the parent's identity values once,
    /// so later changes on the parent are not seen here.
    /// </summary>
    public class AddinVersionChecker
    {
        internal Sealed Parent { get; private set; }

        private SscLogger Logger;
        private SystemInformation system_infomation;
        private string ApplicationName;
        private string AddinName;
        private System.Version RunningProductVersion;
        /// <summary>
        /// The settings file lives in the parent's ProductPath; the full path is built once in the
        /// constructor.
        /// </summary>
        private static string CHECK_FILE_NAME = "version_check.info";

        private string CheckFileName;
        private VesionCheckSettings CheckSettings;
        /// <summary>
        /// Minimum gap between periodic checks; if the last check was on day D, periodic calls are
        /// skipped through D+9 and run again on D+10.
        /// </summary>
        private static int CHECK_VERSION_INTERVAL_DAYS = 10;
        /// <summary>
        /// The setter writes the settings file immediately, so every assignment touches disk.
        /// </summary>
        public bool PeriodicFlag
        {
            get { return getPeriodic(); }
            set { setPeriodic(value);  }
        }

        private string OemKey;
        private string ProductKey;
        private int Branch;
        /// <summary>
        /// Replaced by a new XmlHttpWebRequest on every query.
        /// </summary>
        private XmlHttpWebRequest WebRequest;

        public AddinVersionChecker(Sealed parent, string app_name, int branch)
        {
            Parent = parent;
            Logger = parent.Logger;
            system_infomation = parent.SysInfo;
            this.ApplicationName = app_name;
            this.AddinName = parent.Product;

            this.OemKey = parent.OemKey;
            this.ProductKey = parent.ProductKey;
            // Builds a separate four-part Version for comparison with the server's version; this
            // constructor throws ArgumentOutOfRangeException if any component is negative, so the
            // parent's version must have all four parts set.
            this.RunningProductVersion = new Version(parent.version.Major, parent.version.Minor, parent.version.Build, parent.version.Revision);
            this.Branch = branch;

            // define periodic flag
            CheckFileName = Path.Combine(parent.ProductPath, CHECK_FILE_NAME);
            CheckSettings = new VesionCheckSettings(CheckFileName);
            // The settings file is read only when it already exists; on a first run nothing is
            // read and the in-memory data is used until the first Write creates the file.
            if (File.Exists(CheckSettings.FileName))
            {
                CheckSettings.Read();
            }
        }
        private bool getPeriodic()
        {
            return CheckSettings.Data.PeriodicExecute;
        }
        private void setPeriodic(bool value)
        {
            CheckSettings.Data.PeriodicExecute = value;
            CheckSettings.Write();
        }


        /// <summary>
        /// All user-visible text passes through the parent's translator.
        /// </summary>
        private string tr(string text)
        {
            text = Parent.tr(text);
            return text;
        }

        /// <summary>
        /// Shows the periodic-check dialog seeded with the stored flag; only an OK result changes
        /// and persists the flag, so Cancel leaves the file untouched.
        /// </summary>
        public void SetPeriodicFlag()
        {
            bool flag = CheckSettings.Data.PeriodicExecute;
            global::Sealed.Forms.FormPeriodicVersionCheck form = new global::Sealed.Forms.FormPeriodicVersionCheck(this.Parent.Translator, flag);
            if (form.ShowDialog() == DialogResult.OK)
            {
                CheckSettings.Data.PeriodicExecute = form.ExecutePeriodic;
                CheckSettings.Write();
            }
        }

        // ***************************************************
        // versin check procedure
        // please call this 
        //       "Check" fuction 
        //
        public bool Check(bool periodic, out EVersionCheckResult result)
        {
            // 1. first query version
            // response vesion information
            Logger?.statementLog($"Start to check a newer version of {this.AddinName} exists.", "Check");

            // periodic check when EXECUTE-PPERIODIC = yes in settings
            if (periodic)
            {
                // Periodic calls are throttled by the stored flag and the interval; a non-periodic
                // call skips straight to the query.
                try
                {
                    // 1===============
                    // if flag false, do not execute
                    if (!CheckSettings.Data.PeriodicExecute)
                    {
                        // flag is false, means do not execute
                        Logger?.statementLog($"Version checker: periodic disabled.", "Check");
                        // Returning true marks a deliberate skip rather than a failure; the reason
                        // is carried in result.
                        result = EVersionCheckResult.DISABLED;
                        return (true);
                    }

                    // 2===============
                    // define check finterval
                    DateTime baseTime = CheckSettings.Data.LastCheckDate.AddDays(CHECK_VERSION_INTERVAL_DAYS);
                    // if not enough days has passed, do nothing
                    if (DateTime.Today < baseTime)
                    {
                        // A first run has LastCheckDate at DateTime.MinValue, so MinValue plus ten
                        // days is always earlier than today and the check proceeds.
                        Logger?.statementLog($"Version checker: not enough days has passed", "Check");
                        result = EVersionCheckResult.NONEED_UPDATE;
                        return (true);
                    }
                }
                catch (Exception ex)
                {
                    // A settings failure does not stop the check; control falls through and the
                    // query runs anyway.
                    Logger?.errorLog($"Failed to read version checker information file : {ex.Message}", "Check");
                }
            }

            // The date is recorded before the query, so a failed or canceled check still counts
            // and the next periodic call waits the full interval.
            try
            {
                // check executed, record last check date
                CheckSettings.Data.LastCheckDate = DateTime.Today;
                CheckSettings.Write();
            }
            catch (Exception ex)
            {
                Logger?.errorLog($"Failed to write version checker information file : {ex.Message}", "Check");
            }

            // query current version
            try
            {
                // Reading task.Result blocks the calling thread until the query finishes.
                // QueryCurrentVersion catches its own exceptions and reports ERROR, so the catch
                // below mostly sees failures raised while starting it, such as a null system
                // information object.
                var task = QueryCurrentVersion(system_infomation.CheckVersionURL, this.OemKey, this.ProductKey, this.Branch, this.RunningProductVersion);
                switch (task.Result)
                {
                    // ErrorMessage here is the text QueryCurrentVersion stored when it caught the
                    // failure.
                    case EVersionCompareResult.ERROR:
                        Logger?.errorLog("Failed to query current version : " + ErrorMessage, "Check");
                        result = EVersionCheckResult.ERROR;
                        return (false);
                    // NEED_UPDATE has no case, so it leaves the switch and continues to the full
                    // check below.
                    case EVersionCompareResult.NONEED_UPDATE:
                        Logger?.statementLog("Version checker : No need to update version.", "Check");
                        result = EVersionCheckResult.NONEED_UPDATE;
                        return (true);

                }
            }
            catch (Exception ex)
            {
                Logger?.errorLog("Version checker exception occured : " + ex.Message, "Check");
                result = EVersionCheckResult.EXCEPTED;
                return (false);
            }

            // NEED_UDPATE

            // full check
            // server's current version
            if (Common.CreateVersionFromString(this.ProductVersionInformation.CurrentVersion) <= RunningProductVersion)
            {
                Logger?.statementLog($"Version checker : No need to update version - unknown version -", "Check");
                result = EVersionCheckResult.NONEED_UPDATE;
                return (false);
            }

            // if not "yes", just return
            string message = String.Format(tr("A newer version of [{0}] exists.") + "\n" + tr("Would you hope to update now ?"), AddinName);
            string caption = tr("Automatic updater");
            // Any answer other than Yes ends the check as CANCELED before anything is downloaded.
            if (System.Windows.Forms.MessageBox.Show(message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                Logger?.statementLog("Version checker : skipping version up", "Check");
                result = EVersionCheckResult.CANCELED;
                return (false);
            }

            // Cleared so that a message logged after a failed download comes only from that
            // download.
            this.ErrorMessage = "";
            string download_file = null;
            // The server supplies both the URL and the file name; download_newer_version saves the
            // file in the user's Downloads folder and sets download_file only on success.
            if (!download_newer_version(this.ProductVersionInformation.DownloadUrl, this.ProductVersionInformation.FileName, ref download_file))
            {
                Logger?.errorLog("Version checker failed to download installer :" + this.ErrorMessage, "Check");
                result = EVersionCheckResult.ERROR;
                return (false);
            }
            // Guards against a missing output path or a file that was not actually written.
            if (string.IsNullOrEmpty(download_file) || !File.Exists(download_file))
            {
                result = EVersionCheckResult.ERROR;
                return (false);
            }

            // verify MD5
            string md5 = Common.GetFileMD5(download_file);
            // A plain string equality, so it is ordinal and case-sensitive: the server's MD5 text
            // must use exactly the same format as Common.GetFileMD5, including letter case.
            if (ProductVersionInformation.MD5 != md5)
            {
                Logger?.errorLog($"Couldn't run the downloaded installer because MD5 is different!", "Check");
                System.Windows.Forms.MessageBox.Show(tr("The downloaded file has a different MD5 value!") + "\n" + tr("Delete the file and suspend."), tr("Error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // On a hash mismatch the file is deleted so that the unverified installer does not
                // stay in Downloads.
                File.Delete(download_file);
                result = EVersionCheckResult.ERROR;
                return (false);
            }

            // The extension decides between msiexec and running the file directly; the installer
            // blocks this thread until it exits.
            result = execute_installer(download_file);
            if (result != EVersionCheckResult.NOERROR)
            {
                Logger?.statementLog($"Installation stopped - maybe canceled -", "Check");
                return (false);
            }

            // reboot applicatuion
            message = String.Format(tr("A newer version was succesfully installed.") + "\n" + tr("You can use it after restart [{0}]"), ApplicationName);
            caption = tr("Installed succesfully");
            // The new version is only used after the host application restarts; this method does
            // not restart it.
            System.Windows.Forms.MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);

            result = EVersionCheckResult.NOERROR;
            return (true);
        }
        /// <summary>
        /// Returns false and sets ErrorMessage on any failure, including a rejected file name or a
        /// download error. The caller's downloaded_file is assigned only after the download
        /// completes.
        /// </summary>
        private bool download_newer_version(string downloadUrl, string filename, ref string downloaded_file)
        {
            bool result = true;
            try
            {
                // The folder is created if missing, so a profile without a Downloads folder still
                // works.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Normalises the folder to exactly one trailing separator, so the prefix test
                // below cannot match a sibling such as "Downloads2".
                string baseDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string downloadFile = Path.GetFullPath(Path.Combine(baseDir, filename));
                // Rejects names that resolve outside the folder, such as "..\x.exe" or a rooted
                // path (Path.Combine returns a rooted second argument unchanged), and an empty
                // name, which resolves to the folder itself and so has the same length as baseDir.
                if (!downloadFile.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || downloadFile.Length == baseDir.Length)
                {
                    throw new InvalidOperationException("Invalid installer file name: " + filename);
                }
                using (WebClient wc = new WebClient())
                {
                    // DownloadFile overwrites an existing file of the same name and throws on HTTP
                    // or I/O errors, which the catch turns into false.
                    wc.DownloadFile(downloadUrl, downloadFile);
                }
                downloaded_file = downloadFile;
            }
            catch (Exception ex)
            {
                this.ErrorMessage = ex.Message;
                result = false;
            }
            return (result);
        }
        private EVersionCheckResult execute_installer(string downloaded_file)
        {
            // Lower-casing lets ".MSI" match; every other extension, including none, is launched
            // directly as a program.
            string extentsion = Path.GetExtension(downloaded_file).ToLower();
            if (extentsion == ".msi")
            {
                return execute_msi(downloaded_file);
            }
            // Non-MSI files are started through the shell rather than through msiexec.
            return execute_exe(downloaded_file);
        }
        private EVersionCheckResult execute_exe(string downloaded_file)
        {
            EVersionCheckResult result = EVersionCheckResult.NOERROR;
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = downloaded_file;
                    // The shell shows the elevation prompt an installer's manifest asks for.
                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.RedirectStandardOutput = false;
                    process.StartInfo.RedirectStandardInput = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.Arguments = null;

                    process.Start();
                    // Blocks until the installer exits; only exit code 0 counts as NOERROR, and
                    // any other code, including one from a user cancel, becomes EXCEPTED.
                    process.WaitForExit();
                    result = (process.ExitCode == 0 ? EVersionCheckResult.NOERROR : EVersionCheckResult.EXCEPTED);
                    process.Close();
                }
            }
            catch (Exception ex)
            {
                this.ErrorMessage = ex.Message;
                result = EVersionCheckResult.EXCEPTED;
            }
            return (result);
        }
        private EVersionCheckResult execute_msi(string downloaded_file)
        {
            EVersionCheckResult result = EVersionCheckResult.NOERROR;
            try
            {
                using (Process process = new Process())
                {
                    // msiexec runs the package with /i, which is an interactive install; the path
                    // is wrapped in quotes so paths containing spaces stay one argument.
                    process.StartInfo.FileName = "msiexec";
                    // Shell execution must be off for standard output redirection to be allowed.
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardInput = false;
                    process.StartInfo.CreateNoWindow = true;

                    // / Q :silent / P :patch / L*V xxx.log : log file
                    process.StartInfo.Arguments = "/i \"" + downloaded_file + "\"";

                    process.Start();
                    // Draining standard output before WaitForExit keeps the child from blocking on
                    // a full pipe buffer while this thread waits for it to exit.
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    result = (process.ExitCode == 0 ? EVersionCheckResult.NOERROR : EVersionCheckResult.EXCEPTED);
                    process.Close();
                }
            }
            catch (Exception ex)
            {
                this.ErrorMessage = ex.Message;
                result = EVersionCheckResult.EXCEPTED;
            }
            return (result);
        }



        /// <summary>
        /// Holds the message from the most recent failing step of the query, download or installer
        /// run; Check reads it when logging.
        /// </summary>
        public string ErrorMessage { get; private set; }
        /// <summary>
        /// Replaced by tryDeserialize after each reply that parses as XML; Check reads it only
        /// after the query reported NEED_UPDATE.
        /// </summary>
        public ProductVersionInfo ProductVersionInformation { get; set; }

        /// <summary>
        /// Maps the server reply to ERROR, NEED_UPDATE or NONEED_UPDATE and stores the parsed reply
        /// in ProductVersionInformation. Every failure is caught here and becomes ERROR with
        /// ErrorMessage set, so callers never see an exception from the request itself.
        /// </summary>
        public async Task<EVersionCompareResult> QueryCurrentVersion(string query_url, string oem_key, string product_key, int branch_number, System.Version product_version)
        {
            // NONEED_UPDATE is the default, so a reply with ErrorCode 0 and NeedUpdate 0, or with
            // both tags missing, yields NONEED_UPDATE.
            EVersionCompareResult result = EVersionCompareResult.NONEED_UPDATE;
            ErrorMessage = "";
            RequestState requestState = null;

            try
            {
                ErrorMessage = null;
                WebRequest = new XmlHttpWebRequest();

                // pointer size
                int window_bits = (IntPtr.Size == 4 ? 32 : 64);

                // IntPtr.Size reflects the bitness of the current process, so a 32-bit host on
                // 64-bit Windows reports 32. The post carries the OEM key, product key, branch,
                // that bitness and the running version string.
                HttpContent contents = Common.CreatePostContent(
                    okey => oem_key,
                    pkey => product_key,
                    branch => branch_number,
                    bits => window_bits,
                    version => product_version.ToString()
                    );

                requestState = new RequestState();
                // Sealed.MAX_WAIT_MILLISECONDS becomes the web request timeout. Request returns
                // false on any failure, which is turned into the exception below, so its own error
                // text is not what ends up in ErrorMessage.
                if (await WebRequest.Request(query_url, contents, Sealed.MAX_WAIT_MILLISECONDS, requestState))
                {
                    string response = requestState.requestData.ToString();
                    // The reply text is re-encoded as UTF-8 bytes so that XmlDocument can load it
                    // from a stream.
                    using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(response)))
                    {
                        if (tryDeserialize(this, ms))
                        {
                            // A non-zero ErrorCode wins over the NeedUpdate flag.
                            if (ProductVersionInformation.ErrorCode != 0)
                            {
                                result = EVersionCompareResult.ERROR;
                            }
                            else
                            {
                                if (ProductVersionInformation.NeedUpdate)
                                {
                                    result = EVersionCompareResult.NEED_UPDATE;
                                }
                            }
                        }
                        else
                        {
                            // Thrown inside the try, so it is caught below and becomes ERROR with
                            // this text.
                            throw new Exception("Cannot analyze response version text");
                        }
                    }
                }
                else
                {
                    throw new Exception("Cannot get version information!");
                }
            }
            catch (HttpRequestException ex)
            {
                ErrorMessage = ex.Message;
                result = EVersionCompareResult.ERROR;
            }
            catch (TaskCanceledException ex)
            {
                ErrorMessage = ex.Message;
                result = EVersionCompareResult.ERROR;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                result = EVersionCompareResult.ERROR;
            }
            finally
            {
                // Closes the HttpWebResponse whenever one was obtained, whether the parse
                // succeeded or failed.
                if (requestState != null)
                {
                    requestState.response?.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Returns false only when loading or reading fails, and swallows the exception. Each known
        /// tag is looked up by name anywhere in the document, and only the first match is used. A
        /// missing tag leaves the property at its default, and unparsable numbers become 0. The
        /// text fields are URL-decoded, except ErrorCode, NeedUpdate, CurrentVersion,
        /// CurrentPublished, VersionId and Branch.
        /// </summary>
        public bool tryDeserialize(object sender, Stream stream)
        {
            try
            {
                // position - sould be always 0
                stream.Position = 0;

                // XmlDocument
                System.Xml.XmlDocument xd = new XmlDocument();
                // Malformed XML throws here, before the new object is created, so
                // ProductVersionInformation keeps its previous value and false is returned.
                xd.Load(stream);
                // A fresh object ensures that values from an earlier reply never survive into this
                // one.
                ProductVersionInformation = new ProductVersionInfo();

                XmlNodeList elems;
                // int number
                int number;

                // error_code
                elems = xd.GetElementsByTagName("ErrorCode");
                if (elems != null && 0 < elems.Count)
                {
                    foreach (var elem in elems)
                    {
                        var txt = ((XmlNode)elem).InnerText;
                        int error_code = 0;
                        // A failed parse leaves 0, which QueryCurrentVersion treats as no error.
                        int.TryParse(txt, out error_code);
                        ProductVersionInformation.ErrorCode = error_code;
                        break;
                    }
                }
                elems = xd.GetElementsByTagName("ErrorMessage");
                if (elems != null && 0 < elems.Count)
                {
                    foreach (var elem in elems)
                    {
                        // UrlDecode turns '+' into a space and %xx sequences into characters, so
                        // the server must send these fields URL-encoded.
                        var txt = HttpUtility.UrlDecode(((XmlNode)elem).InnerText);
                        ProductVersionInformation.ErrorMessage = txt;
                        break;
                    }
                }

                // need_update
                elems = xd.GetElementsByTagName("NeedUpdate");
                if (elems != null && 0 < elems.Count)
                {
                    foreach (var elem in elems)
                    {
                        var txt = ((XmlNode)elem).InnerText;
                        // TryParse sets number to 0 on failure, so a non-numeric value such as
                        // "yes" reads as false, and any non-zero integer reads as true.
                        int.TryParse(txt, out number);
                        ProductVersionInformation.NeedUpdate = (number == 0 ? false : true);
                        break;
                    }
                }

                // current_version
                elems = xd.GetElementsByTagName("CurrentVersion");
                if (elems != null && 0 < elems.Count)
                {
                    foreach (var elem in elems)
                    {
                        var current_version = ((XmlNode)elem).InnerText;
                        ProductVersionInformation.CurrentVersion = current_version;
                        break;
                    }
                }
                elems = xd.GetElementsByTagName("CurrentPublished");
                if (elems != null && 0 < elems.Count)
                {
                    foreach (var elem in elems)
                    {
                        var txt = ((XmlNode)elem).InnerText;
                        ProductVersionInformation.CurrentPublished = txt;
                        break;
                    }
                }
                elems = xd.GetElementsByTagName("CurrentHelp");
                if (elems != null && 0 < elems.Count)
                {
                    foreach (var elem in elems)
                    {
                        var txt = HttpUtility.UrlDecode(((XmlNode)elem).InnerText);
                        ProductVersionInformation.CurrentHelp = txt;
                        break;
                    }
                }
                elems = xd.GetElementsByTagName("CurrentUrl");
                if (elems != null && 0 < elems.Count)
                {
                    foreach (var elem in elems)
                    {
                        var txt = HttpUtility.UrlDecode(((XmlNode)elem).InnerText);
                        ProductVersionInformation.CurrentUrl = txt;
                        break;
                    }
                }
                // branch_information
                elems = xd.GetElementsByTagName("BranchInformation");
                if (elems != null && 0 < elems.Count)
                {
                    foreach (var elem in elems)
                    {
                        var txt = HttpUtility.UrlDecode(((XmlNode)elem).InnerText);
                        ProductVersionInformation.BranchInformation = txt;
                        break;
                    }
                }

                // file_name
                elems = xd.GetElementsByTagName("FileName");
                if (elems != null && 0 < elems.Count)
                {
                    foreach (var elem in elems)
                    {
                        var txt = HttpUtility.UrlDecode(((XmlNode)elem).InnerText);
                        ProductVersionInformation.FileName = txt;
                        break;
                    }
                }

                // md5value
                elems = xd.GetElementsByTagName("MD5");
                if (elems != null && 0 < elems.Count)
                {
                    foreach (var elem in elems)
                    {
                        var txt = HttpUtility.UrlDecode(((XmlNode)elem).InnerText);
                        ProductVersionInformation.MD5 = txt;
                        break;
                    }
                }

                // url
                elems = xd.GetElementsByTagName("Url");
                if (elems != null && 0 < elems.Count)
                {
                    foreach (var elem in elems)
                    {
                        var txt = HttpUtility.UrlDecode(((XmlNode)elem).InnerText);
                        ProductVersionInformation.Url = txt;
                        break;
                    }
                }
                elems = xd.GetElementsByTagName("Information");
                if (elems != null && 0 < elems.Count)
                {
                    foreach (var elem in elems)
                    {
                        var txt = HttpUtility.UrlDecode(((XmlNode)elem).InnerText);
                        ProductVersionInformation.Information = txt;
                        break;
                    }
                }
                elems = xd.GetElementsByTagName("DownloadUrl");
                if (elems != null && 0 < elems.Count)
                {
                    foreach (var elem in elems)
                    {
                        var txt = HttpUtility.UrlDecode(((XmlNode)elem).InnerText);
                        ProductVersionInformation.DownloadUrl = txt;
                        break;
                    }
                }
                // version_id
                elems = xd.GetElementsByTagName("VersionId");
                if (elems != null && 0 < elems.Count)
                {
                    foreach (var elem in elems)
                    {
                        var txt = ((XmlNode)elem).InnerText;
                        int.TryParse(txt, out number);
                        ProductVersionInformation.VersionId = number;
                        break;
                    }
                }
                // branch-number
                elems = xd.GetElementsByTagName("Branch");
                if (elems != null && 0 < elems.Count)
                {
                    foreach (var elem in elems)
                    {
                        var txt = ((XmlNode)elem).InnerText;
                        int.TryParse(txt, out number);
                        ProductVersionInformation.Branch = number;
                        break;
                    }
                }

                // Reached only when the document loaded and all tag reads completed without
                // throwing.
                return (true);
            }
            catch
            {
            }
            return (false);
        }
    }
    /// <summary>
    /// The record persisted in the check file. The defaults, with periodic checking on and the last
    /// check at MinValue, make the first periodic call run a real check.
    /// </summary>
    [Serializable]
    public class VersionCheckInfomation
    {
        public bool PeriodicExecute;
        public DateTime LastCheckDate;

        public VersionCheckInfomation()
        {
            this.PeriodicExecute = true;
            this.LastCheckDate = DateTime.MinValue;
        }
        /// <summary>
        /// Copies both fields from another record.
        /// </summary>
        public VersionCheckInfomation(VersionCheckInfomation src)
        {
            this.PeriodicExecute = src.PeriodicExecute;
            this.LastCheckDate = src.LastCheckDate;
        }
    }

    /// <summary>
    /// Ties the record type to a file path; Read, Write and Data come from the SsSettings base.
    /// </summary>
    public class VesionCheckSettings : SsSettings.SsSettings<VersionCheckInfomation>
    {
        public VesionCheckSettings(string filename) : base(filename)
        {
        }
    }

    /// <summary>
    /// Filled field by field by tryDeserialize from the server's XML reply; Check uses
    /// CurrentVersion, DownloadUrl, FileName and MD5.
    /// </summary>
    [Serializable()]
    public class ProductVersionInfo
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public bool NeedUpdate { get; set; }

        public string CurrentVersion { get; set; }
        public string CurrentPublished { get; set; }
        public string CurrentHelp { get; set; }
        public string CurrentUrl { get; set; }

        public int VersionId { get; set; }
        public int Branch { get; set; }
        public string BranchInformation { get; set; }

        public string FileName { get; set; }
        public int FileSize { get; set; }
        public string MD5 { get; set; }
        public string Url { get; set; }

        public string Information { get; set; }
        public string DownloadUrl { get; set; }
    }
    /// <summary>
    /// Carrier passed to XmlHttpWebRequest.Request. That method fills request, response,
    /// requestData and result, and QueryCurrentVersion reads requestData and closes response.
    /// </summary>
    public class RequestState
    {
        public const int BUFFER_SIZE = 1024;
        public bool result;
        public StringBuilder requestData;
        public byte[] BufferRead;
        public HttpWebRequest request;
        public HttpWebResponse response;
        public Stream streamResponse;
        public Stream parameters;
        public RequestState()
        {
            BufferRead = new byte[BUFFER_SIZE];
            requestData = new StringBuilder("");
            request = null;
            response = null;
            streamResponse = null;
            parameters = null;
            result = false;
        }
    }
    public class XmlHttpWebRequest
    {
        public string ErrorMessage = "";
        /// <summary>
        /// SecurityProtocol is a process-wide ServicePointManager setting, so creating this object
        /// changes the protocols for every later HttpWebRequest in the process.
        /// </summary>
        public XmlHttpWebRequest()
        {
            // https://stackoverflow.com/questions/18315194/the-request-was-aborted-could-not-create-ssl-tls-secure-channel
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }
        /// <summary>
        /// Returns true only when no exception occurred. The reply body is appended to
        /// response.requestData, and response.result mirrors the return value. An invalid URL or an
        /// unsupported scheme makes WebRequest.Create throw before the try, so the caller sees that
        /// exception.
        /// </summary>
        public async Task<bool> Request(string url, HttpContent parameters, int timeout, RequestState response)
        {
            ErrorMessage = "";
            bool rc = false;
            // A URL whose scheme creates a non-HTTP request, such as ftp, yields null from the
            // cast and returns false.
            HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
            if (webRequest == null)
            {
                ErrorMessage = "Could not create http request object";
                response.result = rc;
                return (rc);
            }
            try
            {
                // Uses the proxy configured for the system, so the request works behind a
                // configured corporate proxy.
                webRequest.Proxy = WebRequest.GetSystemWebProxy();

                // The timeout is in milliseconds and applies to GetRequestStream and GetResponse.
                webRequest.Timeout = timeout;
                webRequest.Method = "POST";
                // Bypasses all caches so that every check reaches the server.
                webRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                response.request = webRequest;

                if (parameters != null)
                {
                    // The only awaited step; the writing and response reading below are
                    // synchronous.
                    string strParam = await parameters.ReadAsStringAsync();
                    webRequest.ContentType = "application/x-www-form-urlencoded";
                    webRequest.ContentLength = strParam.Length;
                    Stream s = webRequest.GetRequestStream();
                    byte[] b = Encoding.UTF8.GetBytes(strParam);
                    s.Write(b, 0, b.Length);
                    s.Close();
                }

                // GetResponse throws WebException for error status codes, so these end in the
                // catch with the request aborted and false returned.
                response.response = webRequest.GetResponse() as HttpWebResponse;
                using (StreamReader sr = new StreamReader(response.response.GetResponseStream(), Encoding.UTF8))
                {
                    response.requestData.Append(sr.ReadToEnd());
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                webRequest.Abort();
            }
            // Success is judged solely by whether an exception set ErrorMessage.
            rc = (ErrorMessage == "");
            response.result = rc;
            return (rc);
        }
    }
}
