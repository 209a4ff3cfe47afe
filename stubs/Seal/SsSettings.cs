// Stand-in for the maker's library SsSettings (no registry serves it): settings files written
// with XmlSerializer, plain or encrypted with ProtectedData for the current user.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace SsSettings
{
    public class SsSettings<T> where T : class, new()
    {
        public T Data { get; set; } = new T();
        public string FileName { get; }
        public string ErrorMessage { get; protected set; }

        public SsSettings(string filename)
        {
            FileName = filename;
        }

        public bool Read()
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(Decode(File.ReadAllBytes(FileName))))
                {
                    try
                    {
                        Data = (T)new XmlSerializer(typeof(T)).Deserialize(ms);
                        return true;
                    }
                    catch (InvalidOperationException e)
                    {
                        ErrorMessage = e.Message;
                        return Fallback(ms);
                    }
                }
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                return false;
            }
        }

        public bool Write()
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    new XmlSerializer(typeof(T)).Serialize(ms, Data);
                    File.WriteAllBytes(FileName, Encode(ms.ToArray()));
                }
                return true;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                return false;
            }
        }

        protected virtual byte[] Encode(byte[] xml) { return xml; }
        protected virtual byte[] Decode(byte[] stored) { return stored; }
        protected virtual bool Fallback(Stream xml) { return false; }
    }

    /// <summary>
    /// The same settings, stored encrypted; XML that does not deserialize goes to the fallback.
    /// </summary>
    public class SsEncryptSettings<T> : SsSettings<T> where T : class, new()
    {
        private readonly Func<object, Stream, bool> fallback;

        public SsEncryptSettings(string filename, Func<object, Stream, bool> fallback) : base(filename)
        {
            this.fallback = fallback;
        }

        protected override byte[] Encode(byte[] xml)
        {
            return ProtectedData.Protect(xml, null, DataProtectionScope.CurrentUser);
        }

        protected override byte[] Decode(byte[] stored)
        {
            return ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser);
        }

        protected override bool Fallback(Stream xml)
        {
            return fallback != null && fallback(this, xml);
        }
    }
}
