// Stand-in for LumiSoft.Net's MIME parser, written for IMAPAgent: the parsing is handed on to MimeKit.
using System;
using System.IO;
using System.Text;
using MimeKit;

namespace LumiSoft.Net.Mime
{
    public class MimeParser
    {
        private MimeMessage m_pMessage;
        private string m_Headers;

        public MimeParser(byte[] aMessage)
        {
            m_pMessage = MimeMessage.Load(new MemoryStream(aMessage));
            string sText = Encoding.Latin1.GetString(aMessage);
            int nEnd = sText.IndexOf("\r\n\r\n");
            m_Headers = nEnd < 0 ? sText : sText.Substring(0, nEnd + 2);
        }

        public string From
        {
            get { return m_pMessage.From.ToString(); }
        }

        public string Subject
        {
            get { return m_pMessage.Subject ?? ""; }
        }

        /// <summary>The raw header block as text.</summary>
        public string Headers
        {
            get { return m_Headers; }
        }

        /// <summary>The decoded text body, "" when there is none.</summary>
        public string BodyText
        {
            get { return m_pMessage.TextBody ?? ""; }
        }
    }
}
