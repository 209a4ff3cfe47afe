// Stand-in for the maker's library Seal.STranslator (no registry serves it).
// Format read by Append: <Texts><Text><Source>English</Source><Target>translation</Target></Text>...</Texts>
using System.Collections.Generic;
using System.Xml;

namespace Seal.STranslator
{
    public class XmlTranslator
    {
        private readonly Dictionary<string, string> texts = new Dictionary<string, string>();

        public XmlTranslator()
        {
        }

        /// <summary>
        /// Adds the Source/Target pairs of the document; a later pair replaces an earlier one.
        /// </summary>
        public void Append(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            foreach (XmlElement text in doc.GetElementsByTagName("Text"))
            {
                XmlNode source = text["Source"];
                XmlNode target = text["Target"];
                if (source != null && target != null)
                {
                    texts[source.InnerText] = target.InnerText;
                }
            }
        }

        public string tr(string text)
        {
            string translated;
            if (text != null && texts.TryGetValue(text, out translated))
            {
                return translated;
            }
            return text;
        }
    }
}
