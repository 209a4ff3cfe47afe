/*
 * Keeps one license record on disk and in Data, filled in one of three ways: from a server reply
 * to an HTTP POST, from XML the caller supplies offline, or built locally from an activation code
 * that needs no connection. Every path that changes the record follows the same order: set Data,
 * persist it with the base class Write, load it back with Read, then recompute the condition from
 * the reloaded Data. Results are reported both through return values and through ErrorMessage, and
 * each operation raises its matching event from a finally block. Server replies are either a
 * LicenseInformation XML document or text that starts with "ERROR:".
 */
#pragma warning disable 1591

using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using SsSettings;
using Seal.General;
using System.Net.Http;
using System.Text;

using ELicenseCondition = Sealed.Sealed.ELicenseCondition;
using SealedEventHandler = Sealed.Sealed.SealedEventHandler;

namespace Sealed
{
    /// <summary>
    /// Enter sealed license information
    /// </summary>
    public class LicenseInformations : SsEncryptSettings<LicenseInformation>
    {
        /// <summary>
        /// Each server operation replaces this with a new request object before sending, so it
        /// always refers to the most recent request.
        /// </summary>
        private XmlHttpWebRequest WebRequest;

        /// <summary>
        /// Oem name used to identify which version tu use
        /// </summary>
        public string Oem { get; set; }
        /// <summary>
        /// Product name
        /// </summary>
        public string Product { get; set; }
        /// <summary>
        /// Current version to verify if license version is up to date
        /// </summary>
        public Version CurrentVersion { get; set; }
        /// <summary>
        /// Last activation code entry
        /// </summary>
        public SsActivationCode ActivationData { get; set; }
        /// <summary>
        /// Construct the license information
        /// </summary>
        /// <param name="oem"><see cref="Oem"/></param>
        /// <param name="product"><see cref="Product"/></param>
        /// <param name="ver"><see cref="CurrentVersion"/></param>
        /// <param name="filename"><see cref="SsSettings"/></param>
        public LicenseInformations(string oem, string product, Version ver, string filename) : base(filename, tryDeserialize)
        {
            Oem = oem;
            Product = product;
            CurrentVersion = ver;
            // ActivationData stays null until a connection-free activation code is entered
            // locally, which is the only place in this class that assigns it.
            ActivationData = null;
        }

        /// <summary>
        /// Reads license fields out of XML tag by tag when XmlSerializer rejects the text. For each
        /// tag it takes the first element with that name anywhere in the document, at any depth, in
        /// document order. A missing tag leaves the default value of the new LicenseInformation,
        /// and a number that fails to parse becomes 0. It returns false when sender is not a
        /// LicenseInformations or when any exception occurs. It is handed to the base constructor
        /// as an (object, Stream) to bool callback.
        /// </summary>
        public static bool tryDeserialize(object sender, Stream stream)
        {
            LicenseInformations self = sender as LicenseInformations;
            if (self != null)
            {
                try
                {
                    // The position is rewound because callers may already have read the stream,
                    // for example in a failed XmlSerializer attempt on the same MemoryStream.
                    stream.Position = 0;
                    XmlDocument doc = new XmlDocument();
                    doc.Load(stream);

                    // Data is replaced only after the XML has loaded, so malformed XML throws
                    // before this point and leaves the previous Data untouched.
                    self.Data = new LicenseInformation();
                    XmlNodeList elements;

                    elements = doc.GetElementsByTagName("MajorVersion");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            int value = 0;
                            // TryParse leaves value at 0 when the text is empty, non-numeric or
                            // out of int range, so for example "abc" stores MajorVersion 0.
                            int.TryParse(txt, out value);

                            self.Data.MajorVersion = value;
                            break;
                        }
                    }

                    elements = doc.GetElementsByTagName("MinorVersion");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            int value = 0;
                            int.TryParse(txt, out value);

                            self.Data.MinorVersion = value;
                            break;
                        }
                    }

                    // Dates are parsed loosely by convertFromDateTimeText, so an unreadable date
                    // becomes DateTime.MinValue and does not fail the whole read.
                    elements = doc.GetElementsByTagName("LastUpdate");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            self.Data.LastUpdate = convertFromDateTimeText(txt);
                            break;
                        }
                    }

                    elements = doc.GetElementsByTagName("ActivationCode");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            self.Data.ActivationCode = txt;
                            break;
                        }
                    }

                    elements = doc.GetElementsByTagName("Addins");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            uint value = 0;
                            uint.TryParse(txt, out value);

                            self.Data.Addins = value;
                            break;
                        }
                    }

                    elements = doc.GetElementsByTagName("SubKey");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            self.Data.SubKey = txt;
                            break;
                        }
                    }

                    // Enum text must match a member name exactly, including case. Otherwise the
                    // fallback value from convertLicenseTypeFrom or convertPeriodFrom is stored.
                    elements = doc.GetElementsByTagName("Type");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            self.Data.Type = convertLicenseTypeFrom(txt);
                            break;
                        }
                    }

                    elements = doc.GetElementsByTagName("Period");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            self.Data.Period = convertPeriodFrom(txt);
                            break;
                        }
                    }

                    elements = doc.GetElementsByTagName("LimitDate");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            self.Data.LimitDate = convertFromDateTimeText(txt);
                            break;
                        }
                    }

                    elements = doc.GetElementsByTagName("LicenseId");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            uint value = 0;
                            uint.TryParse(txt, out value);

                            self.Data.LicenseId = value;
                            break;
                        }
                    }

                    elements = doc.GetElementsByTagName("Name");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            self.Data.Name = txt;
                            break;
                        }
                    }

                    elements = doc.GetElementsByTagName("Mail");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            self.Data.Mail = txt;
                            break;
                        }
                    }

                    elements = doc.GetElementsByTagName("OldLicenseCode");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            self.Data.OldLicenseCode = txt;
                            break;
                        }
                    }

                    // The comparison ignores case, so "True" and "TRUE" give true, while "1",
                    // "yes" or an empty element give false.
                    elements = doc.GetElementsByTagName("Enabled");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            self.Data.Enabled = String.Compare(txt, "true", true) == 0;
                            break;
                        }
                    }

                    elements = doc.GetElementsByTagName("Master");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            self.Data.Master = String.Compare(txt, "true", true) == 0;
                            break;
                        }
                    }

                    elements = doc.GetElementsByTagName("SettingLock");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            self.Data.SettingLock = String.Compare(txt, "true", true) == 0;
                            break;
                        }
                    }

                    elements = doc.GetElementsByTagName("Machines");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            int value = 0;
                            int.TryParse(txt, out value);

                            self.Data.Machines = value;
                            break;
                        }
                    }

                    // The whole element list is passed on, because machine entries are nested
                    // items and not a single text value.
                    elements = doc.GetElementsByTagName("MachineNames");
                    if (elements != null && 0 < elements.Count)
                    {
                        setMachineNames(self, elements);
                    }

                    elements = doc.GetElementsByTagName("FixedFields");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            self.Data.FixedFields = txt;
                            break;
                        }
                    }

                    elements = doc.GetElementsByTagName("Settings");
                    if (elements != null && 0 < elements.Count)
                    {
                        foreach (XmlNode el in elements)
                        {
                            string txt = el.InnerText;
                            self.Data.Settings = txt;
                            break;
                        }
                    }

                    // Returning true only means the XML loaded without an exception. It does not
                    // mean that any particular tag was present.
                    return true;
                }
                catch (Exception) { }
            }
            return false;
        }

        /// <summary>
        /// Returns ELT_UNKNOWN when no member name equals the text exactly, including when the text
        /// is null or empty.
        /// </summary>
        private static ELicenseType convertLicenseTypeFrom(string vtext)
        {
            foreach (ELicenseType enm in Enum.GetValues(typeof(ELicenseType)))
            {
                if (Enum.GetName(typeof(ELicenseType), enm) == vtext)
                {
                    return enm;
                }
            }
            return ELicenseType.ELT_UNKNOWN;
        }

        /// <summary>
        /// Unlike the license type, an unrecognized period falls back to PERIOD_END and not to a
        /// separate unknown value.
        /// </summary>
        private static EPeriod convertPeriodFrom(string vtext)
        {
            foreach (EPeriod enm in Enum.GetValues(typeof(EPeriod)))
            {
                if (Enum.GetName(typeof(EPeriod), enm) == vtext)
                {
                    return enm;
                }
            }
            return EPeriod.PERIOD_END;
        }
        /// <summary>
        /// Returns DateTime.MinValue for null or empty text, for text the pattern does not match,
        /// and for numbers that do not form a valid date, such as month 13, because the DateTime
        /// constructor's exception is caught.
        /// </summary>
        public static DateTime convertFromDateTimeText(string vtext)
        {
            if (!String.IsNullOrEmpty(vtext))
            {
                try
                {
                    // The pattern wants year-month-day, one separator character from the class (a
                    // letter, or a literal '|' because it sits inside the brackets), then
                    // hour:minute:second. Any fraction or zone suffix is ignored, and the match
                    // may start anywhere in the text.
                    System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(@"(?<year>\d+)\-(?<month>\d+)\-(?<day>\d+)[A-Z|a-z](?<hour>\d+):(?<minute>\d+):(?<second>\d+)");
                    System.Text.RegularExpressions.Match m = rgx.Match(vtext);
                    if (m.Success)
                    {
                        int vy, vm, vd, vh, vmi, vs;

                        int.TryParse(m.Groups["year"].Value, out vy);
                        int.TryParse(m.Groups["month"].Value, out vm);
                        int.TryParse(m.Groups["day"].Value, out vd);
                        int.TryParse(m.Groups["hour"].Value, out vh);
                        int.TryParse(m.Groups["minute"].Value, out vmi);
                        int.TryParse(m.Groups["second"].Value, out vs);

                        // The result has an unspecified DateTimeKind, so a trailing zone marker in
                        // the text has no effect on the value.
                        return new DateTime(vy, vm, vd, vh, vmi, vs);
                    }
                }
                catch
                {
                    //nothing special
                }
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Rebuilds the machine list from the first MachineNames element found. The list is
        /// replaced with an empty one up front, so a MachineNames element without entries clears
        /// any earlier machines.
        /// </summary>
        private static void setMachineNames(LicenseInformations self, XmlNodeList elements)
        {
            self.Data.MachineNames = new List<MachineInfo>();
            XmlElement root = elements[0] as XmlElement;
            if (root != null)
            {
                // MachineInfo elements are searched at any depth below the root. Inside each one,
                // only the first Number, Deleted and Name element is used.
                foreach (XmlNode OuterNode in root.GetElementsByTagName("MachineInfo"))
                {
                    MachineInfo info = new MachineInfo();
                    XmlElement subroot = OuterNode as XmlElement;
                    if (subroot != null)
                    {
                        XmlNodeList enumlist = subroot.GetElementsByTagName("Number");
                        if (enumlist != null)
                        {
                            foreach (XmlNode InnerNode in enumlist)
                            {
                                string txt = InnerNode.InnerText;
                                int value = 0;
                                int.TryParse(txt, out value);

                                info.Number = value;
                                break;
                            }
                        }
                    }
                    subroot = OuterNode as XmlElement;
                    if (subroot != null)
                    {
                        XmlNodeList enumlist = subroot.GetElementsByTagName("Deleted");
                        if (enumlist != null)
                        {
                            foreach (XmlNode InnerNode in enumlist)
                            {
                                string txt = InnerNode.InnerText;
                                info.Deleted = String.Compare(txt, "true", true) == 0;
                                break;
                            }
                        }
                    }
                    subroot = OuterNode as XmlElement;
                    if (subroot != null)
                    {
                        XmlNodeList enumlist = subroot.GetElementsByTagName("Name");
                        if (enumlist != null)
                        {
                            foreach (XmlNode InnerNode in enumlist)
                            {
                                string txt = InnerNode.InnerText;
                                info.Name = txt;
                                break;
                            }
                        }
                        // An entry is added even when some of its child tags are missing, so
                        // missing fields keep the defaults of a new MachineInfo.
                        self.Data.MachineNames.Add(info);
                    }
                }
            }
        }

        /// <summary>
        /// Check license condition with oem and product   
        /// </summary>
        /// <param name="oem"><see cref="Oem"/></param>
        /// <param name="product"><see cref="Product"/></param>
        /// <param name="version"><see cref="CurrentVersion"/></param>
        /// <param name="days">If return ELC_TRIAL or ELC_DEMO_PRODUCTION, number of days avaiable</param>
        internal ELicenseCondition CheckCondition(string oem, string product, Version version, ref int days)
        {
            // The oem, product and version arguments are not consulted. The result comes from Data
            // alone, and days is filled by Data.CheckCondition.
            if (Data == null) return ELicenseCondition.ELC_NOENTRY;
            return Data.CheckCondition(ref days);
        }

        /// <summary>
        /// Request server to check if a new version is available. <see cref="CheckNeedUpdateFinished"/>
        /// </summary>
        public async Task<bool> CheckNeedUpdate(SystemInformation sysInfo)
        {
            // The finally block reads need_update and ErrorMessage, so both start in a defined
            // state even when Data.Enabled is false and no request is made.
            bool done = false;
            bool need_update = false;

            ErrorMessage = "";
            RequestState rs = null;

            try
            {
                if (Data.Enabled)
                {
                    SsActivationCode sac = new SsActivationCode(Data.ActivationCode);
                    // A code that needs no connection has nothing to check on the server, so the
                    // method reports "no update" and stops at once.
                    if (sac.NoConnect)
                    {
                        CheckNeedUpdateFinished?.Invoke(this, new CheckNeedUpdateEventArgs(false, null));
                        return false;
                    }

                    ErrorMessage = null;
                    WebRequest = new XmlHttpWebRequest();

                    //Common paramters
                    DateTime dt = Data.LastUpdate;
                    string sdate = dt.ToString("yyyy-MM-dd");
                    string stime = dt.ToString("HH:mm:ss");
                    // The stored LastUpdate is formatted as it stands, with the fractional seconds
                    // fixed at seven zeros and a Z suffix, and is sent as the prev field.
                    string utc_tm = $"{sdate}T{stime}.0000000Z";

                    HttpContent content = Common.CreatePostContent(
                        oem => this.Oem,
                        product => this.Product,
                        code => this.Data.ActivationCode,
                        lid => this.Data.LicenseId,
                        prev => utc_tm);
                    rs = new RequestState();
                    // RequestState receives the reply text and the response object. It is created
                    // before the await so that the finally block can close the response even if
                    // the request throws.
                    done = await WebRequest.Request(sysInfo.CheckUpdateURL, content, Sealed.MAX_WAIT_MILLISECONDS, rs);

                    if (done)
                    {
                        string text = rs.requestData.ToString();
                        // A reply counts as an error only when "ERROR:" appears at position 0,
                        // compared case-insensitively. Later occurrences are treated as normal
                        // XML.
                        if (text.IndexOf("ERROR:", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // Substring(6) drops the six characters of "ERROR:". For example,
                            // "ERROR: expired\r\n" becomes " expired" once the line breaks are
                            // removed, so the message fits on one line.
                            ErrorMessage = text.Substring(6);
                            ErrorMessage = ErrorMessage.Replace("\r", "").Replace("\n", "");
                            return false;
                        }

                        using (MemoryStream ms = new MemoryStream(System.Text.UTF8Encoding.UTF8.GetBytes(text)))
                        {
                            // A false result means the reply parsed as XML but had no NeedUpdate
                            // element, and this is treated like a failed request.
                            if (!(done = deserialize_checkupdate(ms, ref need_update)))
                            {
                                throw new HttpRequestException("Cannot check update license!");
                            }
                        }
                    }
                    else
                    {
                        throw new HttpRequestException("Cannot check update license!");
                    }
                }
            }
            catch (HttpRequestException e)
            {
                ErrorMessage = e.Message;
                done = false;
            }
            catch (TaskCanceledException e)
            {
                ErrorMessage = e.Message;
                done = false;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                done = false;
            }
            finally
            {
                // Closing the response here covers the success, error-text and exception paths
                // alike.
                if (rs != null)
                {
                    if (rs.response != null)
                    {
                        rs.response.Close();
                    }
                }

                // Subscribers get need_update together with ErrorMessage. ErrorMessage is null
                // after a successful request, "" when the license is disabled, and the message
                // text after a failure.
                CheckNeedUpdateFinished?.Invoke(this, new CheckNeedUpdateEventArgs(need_update, ErrorMessage));
            }
            return done;
        }
        /// <summary>
        /// Returns true only when the root element has a direct child named NeedUpdate. need_update
        /// is set from it: "0" or empty text gives false, and any other integer, such as "1" or
        /// "2", gives true.
        /// </summary>
        private bool deserialize_checkupdate(MemoryStream ms, ref bool need_update)
        {
            bool done = false;
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(ms);
                XmlNode elem = doc.DocumentElement.SelectSingleNode("NeedUpdate");
                if (elem != null)
                {
                    string txt = elem.InnerText;
                    int value = 0;
                    if (!string.IsNullOrEmpty(txt))
                    {
                        // Non-numeric text makes int.Parse throw a FormatException. It propagates
                        // through the rethrow below and ends up in ErrorMessage in
                        // CheckNeedUpdate's general catch.
                        value = int.Parse(txt);
                    }
                    need_update = value == 0 ? false : true;
                    done = true;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return done;
        }

        /// <summary>
        /// Handler type for CheckNeedUpdateFinished, which CheckNeedUpdate raises from its finally
        /// block.
        /// </summary>
        public delegate void SealedCheckUpdateHandler(object sender, CheckNeedUpdateEventArgs e);
        public event SealedCheckUpdateHandler CheckNeedUpdateFinished;

        /// <summary>
        /// Activation entry procedure <see cref="EntryFinished"/>
        /// </summary>
        public async Task<bool> EntryActivationCode(SystemInformation sysInfo, string activation_code, string mail_addr, string user_name, string oldCode)
        {
            bool done = false;

            ErrorMessage = "";
            // The condition starts as ELC_NOENTRY, so a failure before any check reports "no
            // entry" in EntryFinished.
            ELicenseCondition condition = ELicenseCondition.ELC_NOENTRY;
            RequestState rs = null;
            try
            {
                SsActivationCode sac = new SsActivationCode(activation_code);
                // Connection-free codes are checked and stored locally. The return still runs the
                // finally block, so EntryFinished carries the condition computed here.
                if (sac.NoConnect)
                {
                    done = LocalEntryActivation(sac, mail_addr, user_name, oldCode);
                    int days = 1;
                    // The condition is read after the local entry, so it reflects the newly
                    // written record when that succeeded.
                    condition = CheckCondition(Oem, Product, CurrentVersion, ref days);
                    return done;
                }

                ErrorMessage = null;
                WebRequest = new XmlHttpWebRequest();

                string machine_name = Environment.MachineName;

                HttpContent content = Common.CreatePostContent(
                    oem => this.Oem,
                    product => this.Product,
                    code => activation_code,
                    mail => mail_addr,
                    name => user_name == null ? "" : user_name,
                    machine => machine_name,
                    old_code => oldCode == null ? "" : oldCode,
                    master => 0);
                rs = new RequestState();
                // The POST carries the code, mail, user name, machine name and old code. Null name
                // and old code are sent as empty strings, and master is always 0.
                done = await WebRequest.Request(sysInfo.EntryLicenseURL, content, Sealed.MAX_WAIT_MILLISECONDS, rs);

                if (!done)
                {
                    throw new HttpRequestException("Cannot entry activation code!");
                }

                string text = rs.requestData.ToString();
                // The error check comes before any XML parsing, so an error reply never touches
                // Data or the file.
                if (text.IndexOf("ERROR:", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    ErrorMessage = text.Substring(6);
                    ErrorMessage = ErrorMessage.Replace("\r", "").Replace("\n", "");
                    return false;
                }
                // wait is true here, so EntryXML pauses before reading the written file back.
                done = EntryXML(text, ref condition, true);

                if (!done)
                {
                    ErrorMessage = "Cannot entry license information";
                }
            }
            catch (HttpRequestException e)
            {
                ErrorMessage = e.Message;
                done = false;
            }
            catch (TaskCanceledException e)
            {
                ErrorMessage = e.Message;
                done = false;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                done = false;
            }
            finally
            {
                if (rs != null)
                {
                    if (rs.response != null)
                    {
                        rs.response.Close();
                    }
                }

                EntryFinished?.Invoke(this, new SealedEventArgs(ErrorMessage, condition));
            }
            return done;
        }

        public bool OfflineEntryActivationCode(string xml)
        {
            // Offline entry uses caller-supplied XML in place of a server reply. EntryFinished is
            // raised from finally in every case, including when EntryXML throws.
            bool succed = false;

            ErrorMessage = "";
            ELicenseCondition condition = ELicenseCondition.ELC_NOENTRY;

            try
            {
                succed = EntryXML(xml, ref condition, false);

                if (!succed)
                {
                    ErrorMessage = "Cannot entry license information";
                }

                return succed;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                return false;
            }
            finally
            {
                EntryFinished?.Invoke(this, new SealedEventArgs(ErrorMessage, condition));
            }
        }

        /// <param name="wait">Wait half a second to avoid data change in progress</param>
        public bool EntryXML(string response, ref ELicenseCondition condition, bool wait)
        {
            // Parses a LicenseInformation XML document into Data, persists it and reloads it. It
            // returns true only when both Write and Read succeed. It throws when neither
            // XmlSerializer nor tryDeserialize can read the text, and the callers in this class
            // catch that.
            bool ret = false;

            int days = 1;
            // The condition is computed before parsing, so an empty response still gives the
            // caller the condition of the existing record.
            condition = CheckCondition(Oem, Product, CurrentVersion, ref days);

            if (string.IsNullOrEmpty(response))
            {
                return ret;
            }

            using (MemoryStream ms = new MemoryStream(UTF8Encoding.UTF8.GetBytes(response)))
            {
                // The strict XmlSerializer is tried first. The tag-by-tag tryDeserialize is only a
                // fallback for text the serializer rejects.
                XmlSerializer serializer = new XmlSerializer(typeof(LicenseInformation));

                try
                {
                    Data = (LicenseInformation)serializer.Deserialize(ms);
                }
                catch
                {
                    //try to analyze
                    if (!(ret = LicenseInformations.tryDeserialize(this, ms)))
                    {
                        // At this point Data has not been replaced, because tryDeserialize fails
                        // before assigning it when the XML cannot be loaded.
                        throw new Exception("Cannot analyze response text");
                    }
                }

                // Write comes before Read so that the reloaded Data, and not just the parsed
                // object, decides the condition.
                if (ret = Write())
                {
                    if (wait)
                    {
                        // The half-second pause runs only for server replies. Offline callers pass
                        // false and skip it.
                        System.Threading.Thread.Sleep(500);
                    }

                    ret = Read();
                    if (ret)
                    {
                        // The condition is recomputed only after a successful Read. If Read fails,
                        // the caller keeps the condition from before the change.
                        condition = CheckCondition(Oem, Product, CurrentVersion, ref days);
                    }
                }
            }

            return ret;
        }

        private bool LocalEntryActivation(SsActivationCode sac, string mail_addr, string user_name, string oldCode)
        {
            // Both validation failures set the same message, so the caller cannot tell a disabled
            // code from one whose mail does not match.
            string errmess = "Invalid activation code";
            if (!sac.Enabled)
            {
                ErrorMessage = errmess;
                return false;
            }

            // The code must carry, as its ContractId, the value mailLockValue derives from the
            // mail address given, which ties the code to that mail address.
            UInt32 mlockval = SsActivationCode.mailLockValue(mail_addr);
            if (sac.ContractId != mlockval)
            {
                ErrorMessage = errmess;
                return false;
            }

            if (Data == null)
            {
                Data = new LicenseInformation();
            }

            Data.MajorVersion = 1;
            Data.MinorVersion = 0;
            Data.LastUpdate = DateTime.UtcNow;
            Data.ActivationCode = sac.ToString();
            Data.SubKey = null;
            // In date mode the license has an end date and becomes a trial. Otherwise it has no
            // end and becomes freeware.
            Data.Period = sac.DateMode ? EPeriod.PERIOD_END : EPeriod.PERIOD_NO_END;
            if (Data.Period == EPeriod.PERIOD_END)
            {
                Data.Type = ELicenseType.ELT_TRIAL;
                // The limit is the last second of the date published in the code, so the license
                // stays valid through that whole day.
                Data.LimitDate = new DateTime(sac.PublishedYear, sac.PublishedMonth, sac.PublishedDay, 23, 59, 59);
                // Enabled compares the current UTC time with that limit, so entering a code after
                // its published date stores a disabled license.
                Data.Enabled = Data.LastUpdate <= Data.LimitDate;
            }
            else
            {
                Data.Type = ELicenseType.ELT_FREEWARE;
                // With no end period, LimitDate just repeats the entry time and is not used as a
                // deadline.
                Data.LimitDate = Data.LastUpdate;
                Data.Enabled = true;
            }

            Data.LicenseId = 0;
            Data.Name = user_name;
            Data.Mail = mail_addr;
            Data.OldLicenseCode = oldCode;
            Data.Master = true;
            Data.SettingLock = false;
            Data.Machines = 1;

            //Local entry activation
            Data.MachineNames = new List<MachineInfo>();
            string machine_name = Environment.MachineName;
            // A local entry always registers exactly one machine, this one, as number 1 and not
            // deleted, which matches Machines = 1.
            Data.MachineNames.Add(new MachineInfo(1, machine_name, false));
            Data.FixedFields = null;
            Data.Settings = null;
            ActivationData = sac;

            bool succed;
            // The record is saved and read back like a server reply, with a shorter 50 ms pause
            // between Write and Read.
            if (succed = Write())
            {
                Thread.Sleep(50);
                succed = Read();
            }
            return succed;
        }

        /// <summary>
        /// Update procedure <see cref="UpdateFinished"/>
        /// </summary>
        public async Task<bool> UpdateActivationCode(SystemInformation sysInfo, string activation_code, string mail_addr, UInt32 licenseId)
        {
            bool done = false;

            ErrorMessage = "";
            ELicenseCondition condition = ELicenseCondition.ELC_NOENTRY;
            RequestState rs = null;
            try
            {
                SsActivationCode sac = new SsActivationCode(activation_code);
                // A connection-free code has no server record to update, so the method returns
                // false with the current condition and an explanatory message.
                if (sac.NoConnect)
                {
                    int days = 1;
                    condition = CheckCondition(Oem, Product, CurrentVersion, ref days);
                    ErrorMessage = "No need to update license";
                    return false;
                }

                ErrorMessage = null;
                WebRequest = new XmlHttpWebRequest();

                string machine_name = Environment.MachineName;

                //Common paramters
                DateTime dt = Data.LastUpdate;
                string sdate = dt.ToString("yyyy-MM-dd");
                string stime = dt.ToString("HH:mm:ss");
                // The time since the last update is sent in the same prev format as in
                // CheckNeedUpdate, built from the stored Data.LastUpdate.
                string utc_tm = $"{sdate}T{stime}.0000000Z";

                HttpContent content = Common.CreatePostContent(
                    oem => this.Oem,
                    product => this.Product,
                    code => activation_code,
                    mail => mail_addr,
                    machine => machine_name,
                    lid => licenseId,
                    prev => utc_tm);
                rs = new RequestState();
                done = await WebRequest.Request(sysInfo.UpdateLicenseURL, content, Sealed.MAX_WAIT_MILLISECONDS, rs);

                if (done)
                {
                    string text = rs.requestData.ToString();
                    if (text.IndexOf("ERROR:", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        ErrorMessage = text.Substring(6);
                        ErrorMessage = ErrorMessage.Replace("\r", "").Replace("\n", "");
                        return false;
                    }

                    using (MemoryStream ms = new MemoryStream(UTF8Encoding.UTF8.GetBytes(text)))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(LicenseInformation));

                        try
                        {
                            // done is already true from the request here, and a successful
                            // XmlSerializer pass leaves it that way before the Write below.
                            Data = (LicenseInformation)serializer.Deserialize(ms);
                        }
                        catch
                        {
                            if (!(done = LicenseInformations.tryDeserialize(this, ms)))
                            {
                                throw new Exception("Cannot analyze response text");
                            }
                        }


                        // As in EntryXML, the condition is recomputed only after the record has
                        // been written and read back, here without the half-second pause.
                        if (done = Write())
                        {
                            done = Read();
                            if (done)
                            {
                                int days = 1;
                                condition = CheckCondition(Oem, Product, CurrentVersion, ref days);
                            }
                        }
                    }
                }
                else
                {
                    // A failed request is raised as a general Exception, so its message reaches
                    // ErrorMessage through the last catch clause.
                    throw new Exception("Cannot update activation code!");
                }
            }
            catch (HttpRequestException e)
            {
                ErrorMessage = e.Message;
                done = false;
            }
            catch (TaskCanceledException e)
            {
                ErrorMessage = e.Message;
                done = false;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                done = false;
            }
            finally
            {
                if (rs != null)
                {
                    if (rs.response != null)
                    {
                        rs.response.Close();
                    }
                }

                UpdateFinished?.Invoke(this, new SealedEventArgs(ErrorMessage, condition));
            }
            return done;
        }

        public bool OfflineUpdateActivationCode(string xml)
        {
            // Same flow as OfflineEntryActivationCode, except that it raises UpdateFinished, so
            // update subscribers get offline results too.
            bool succed = false;

            ErrorMessage = "";
            ELicenseCondition condition = ELicenseCondition.ELC_NOENTRY;

            try
            {
                succed = EntryXML(xml, ref condition, false);

                if (!succed)
                {
                    ErrorMessage = "Cannot entry license information";
                }

                return succed;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                return false;
            }
            finally
            {
                UpdateFinished?.Invoke(this, new SealedEventArgs(ErrorMessage, condition));
            }
        }

        internal bool ClearLocalLicense()
        {
            // Returns false only when an exception occurs, for example when the file is locked or
            // cannot be deleted. A missing file still counts as success.
            bool succed = true;
            try
            {
                // Data is cleared before the file is deleted, so the record is gone from memory
                // even when deleting the file fails.
                this.Data = null;
                this.ErrorMessage = null;
                if (File.Exists(this.FileName))
                {
                    File.Delete(this.FileName);
                }
            }
            catch
            {
                succed = false;
            }
            return succed;
        }

        /// <summary>
        /// EntryFinished is raised by both entry paths and UpdateFinished by both update paths,
        /// always from a finally block with the final ErrorMessage and condition.
        /// </summary>
        public event SealedEventHandler EntryFinished;
        public event SealedEventHandler UpdateFinished;
    }
}
#pragma warning restore 1591
