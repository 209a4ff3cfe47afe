/*
 * Bundles a translator, product name, title and mail list into one parameter object; the default
 * constructor leaves the translator and list null and the strings empty.
 */
using System.Collections.Generic;
using Seal.STranslator;

namespace Sealed
{
    public class SealedFormParams
    {
        public XmlTranslator Tr;
        public string ProductName;
        public string Title;
        public List<string> MailList;

        public SealedFormParams()
        {
            Tr = null;
            ProductName = "";
            Title = "";
            MailList = null;
        }

        public SealedFormParams(XmlTranslator tr, string product_name, string title, List<string> mail_list)
        {
            Tr = tr;
            ProductName = product_name;
            Title = title;
            MailList = mail_list;
        }

        /// <summary>
        /// Copies references only, so both objects share the same translator and mail list.
        /// </summary>
        public SealedFormParams(SealedFormParams from)
        {
            Tr = from.Tr;
            ProductName = from.ProductName;
            Title = from.Title;
            MailList = from.MailList;
        }
    }
}
