// Stand-in for LumiSoft.Net's IMAP client, written for IMAPAgent: a plain-text IMAP4rev1 client
// over TcpClient with only the members that IMAPAgent calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace LumiSoft.Net.IMAP.Client
{
    /// <summary>
    /// Sends tagged commands one at a time and reads the untagged lines up to the tagged answer,
    /// taking literals ({n}) out of the lines into m_Literals. A NO or BAD answer throws.
    /// </summary>
    public class IMAP_Client
    {
        /// <summary>The whole text of the last response, untagged lines and literals included.</summary>
        public string m_response = "";

        private static readonly Regex s_Literal = new Regex(@"\{(\d+)\}$");
        private static readonly Encoding s_Latin1 = Encoding.Latin1;
        private TcpClient m_pClient = null;
        private Stream m_pStream = null;
        private int m_Tag = 0;
        private List<string> m_Lines = new List<string>();
        private List<byte[]> m_Literals = new List<byte[]>();
        private string m_SelectedFolder = null;
        private int m_MessagesCount = 0;
        private int m_RecentMessagesCount = 0;

        public string SelectedFolder
        {
            get { return m_SelectedFolder; }
        }

        public int MessagesCount
        {
            get { return m_MessagesCount; }
        }

        public int RecentMessagesCount
        {
            get { return m_RecentMessagesCount; }
        }

        public void Connect(string sHost, int nPort)
        {
            m_pClient = new TcpClient(sHost, nPort);
            m_pClient.ReceiveTimeout = 60000;
            m_pStream = new BufferedStream(m_pClient.GetStream());
            m_response = ReadLine();
            if (!m_response.StartsWith("* OK"))
            {
                Disconnect();
                throw new Exception("Server did not greet: " + m_response);
            }
        }

        public void Authenticate(string sUser, string sPassword)
        {
            Command("LOGIN " + Quote(sUser) + " " + Quote(sPassword), null);
        }

        /// <summary>Logs out and closes; does nothing when not connected and never throws.</summary>
        public void Disconnect()
        {
            if (m_pClient == null)
            {
                return;
            }
            try
            {
                Command("LOGOUT", null);
            }
            catch (Exception)
            { }
            try
            {
                m_pClient.Close();
            }
            catch (Exception)
            { }
            m_pClient = null;
            m_SelectedFolder = null;
        }

        public string GetFolderSeparator()
        {
            Command("LIST \"\" \"\"", null);
            Match m = Regex.Match(string.Join("\n", m_Lines), "^\\* LIST \\([^)]*\\) \"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Multiline);
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : "";
        }

        public string[] GetFolders()
        {
            return ListFolders("LIST");
        }

        public string[] GetSubscribedFolders()
        {
            return ListFolders("LSUB");
        }

        public void CreateFolder(string sFolder)
        {
            Command("CREATE " + Quote(sFolder), null);
        }

        public void SubscribeFolder(string sFolder)
        {
            Command("SUBSCRIBE " + Quote(sFolder), null);
        }

        /// <summary>
        /// Selects the folder; SelectedFolder then returns this same string, and m_response holds
        /// the server's answer with its UIDVALIDITY.
        /// </summary>
        public void SelectFolder(string sFolder)
        {
            m_SelectedFolder = null;
            Command("SELECT " + Quote(sFolder), null);
            m_SelectedFolder = sFolder;
            m_MessagesCount = m_RecentMessagesCount = 0;
            foreach (string sLine in m_Lines)
            {
                Match m = Regex.Match(sLine, @"^\* (\d+) (EXISTS|RECENT)$");
                if (m.Success && m.Groups[2].Value == "EXISTS")
                    m_MessagesCount = int.Parse(m.Groups[1].Value);
                else if (m.Success)
                    m_RecentMessagesCount = int.Parse(m.Groups[1].Value);
            }
        }

        /// <summary>The sum of RFC822.SIZE over the selected folder; m_response is left as it was.</summary>
        public int GetMessagesTotalSize()
        {
            string sResponse = m_response;
            Command("UID FETCH 1:* (RFC822.SIZE)", null);
            m_response = sResponse;
            int nTotal = 0;
            foreach (string sLine in m_Lines)
            {
                Match m = Regex.Match(sLine, @"RFC822\.SIZE (\d+)");
                if (m.Success)
                    nTotal += int.Parse(m.Groups[1].Value);
            }
            return nTotal;
        }

        /// <summary>
        /// The raw response listing the UID of each message in the selected folder, "" for an
        /// empty folder.
        /// </summary>
        public string GetUIDs()
        {
            Command("UID FETCH 1:* (UID)", null);
            return m_Lines.Count == 0 ? "" : m_response;
        }

        public IMAP_FetchItem[] FetchMessages(int nStart, int nEnd, bool bUid, bool bHeadersOnly, bool bSetSeenFlag)
        {
            Command((bUid ? "UID " : "") + "FETCH " + nStart + ":" + nEnd + " (UID RFC822.SIZE FLAGS BODY"
                + (bSetSeenFlag ? "" : ".PEEK") + (bHeadersOnly ? "[HEADER])" : "[])"), null);
            List<IMAP_FetchItem> items = new List<IMAP_FetchItem>();
            foreach (string sLine in m_Lines)
            {
                Match mData = Regex.Match(sLine, @"^\* \d+ FETCH .*BODY\[[A-Z]*\] \{#(\d+)\}");
                if (!mData.Success)
                    continue;
                IMAP_FetchItem item = new IMAP_FetchItem();
                item.UID = int.Parse(Regex.Match(sLine, @"UID (\d+)").Groups[1].Value);
                item.Size = int.Parse(Regex.Match(sLine, @"RFC822\.SIZE (\d+)").Groups[1].Value);
                item.Data = m_Literals[int.Parse(mData.Groups[1].Value)];
                item.HeadersOnly = bHeadersOnly;
                item.IsNewMessage = !Regex.IsMatch(sLine, @"FLAGS \([^)]*\\Seen");
                items.Add(item);
            }
            return items.ToArray();
        }

        /// <summary>Sets \Deleted on the range and expunges the folder.</summary>
        public void DeleteMessages(int nStart, int nEnd, bool bUid)
        {
            Command((bUid ? "UID " : "") + "STORE " + nStart + ":" + nEnd + " +FLAGS.SILENT (\\Deleted)", null);
            Command("EXPUNGE", null);
        }

        /// <summary>Appends the message to the folder, with the \Seen flag when bSeen.</summary>
        public void StoreMessage(string sFolder, byte[] aMessage, bool bSeen)
        {
            Command("APPEND " + Quote(sFolder) + (bSeen ? " (\\Seen)" : ""), aMessage);
        }

        public void AppendMessage(string sFolder, byte[] aMessage)
        {
            StoreMessage(sFolder, aMessage, false);
        }

        private string[] ListFolders(string sCommand)
        {
            Command(sCommand + " \"\" \"*\"", null);
            List<string> folders = new List<string>();
            foreach (string sLine in m_Lines)
            {
                Match m = Regex.Match(sLine, "^\\* " + sCommand + " \\([^)]*\\) (?:NIL|\"(?:[^\"\\\\]|\\\\.)*\") (.*)$");
                if (!m.Success)
                    continue;
                string sName = m.Groups[1].Value;
                Match mLiteral = Regex.Match(sName, @"^\{#(\d+)\}$");
                if (mLiteral.Success)
                    sName = s_Latin1.GetString(m_Literals[int.Parse(mLiteral.Groups[1].Value)]);
                else if (sName.StartsWith("\""))
                    sName = Regex.Unescape(sName.Substring(1, sName.Length - 2));
                folders.Add(sName);
            }
            return folders.ToArray();
        }

        private static string Quote(string sText)
        {
            return "\"" + sText.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Sends one tagged command, with aLiteral as a literal after it when given, and reads the
        /// response: m_Lines gets the untagged lines, each literal replaced by {#index} into
        /// m_Literals, and m_response the whole text.
        /// </summary>
        private void Command(string sCommand, byte[] aLiteral)
        {
            if (m_pClient == null)
                throw new InvalidOperationException("Not connected");
            string sTag = "a" + (++m_Tag);
            StringBuilder sbResponse = new StringBuilder();
            m_Lines = new List<string>();
            m_Literals = new List<byte[]>();
            Write(sTag + " " + sCommand + (aLiteral == null ? "" : " {" + aLiteral.Length + "}") + "\r\n");
            if (aLiteral != null)
            {
                string sReady = ReadLine();
                if (!sReady.StartsWith("+"))
                {
                    m_response = sReady;
                    throw new Exception(sReady);
                }
                m_pStream.Write(aLiteral, 0, aLiteral.Length);
                Write("\r\n");
            }
            while (true)
            {
                string sLogical = "";
                string sLine = ReadLine();
                sbResponse.Append(sLine).Append("\r\n");
                Match m;
                while ((m = s_Literal.Match(sLine)).Success)
                {
                    byte[] aData = new byte[int.Parse(m.Groups[1].Value)];
                    m_pStream.ReadExactly(aData, 0, aData.Length);
                    sbResponse.Append(s_Latin1.GetString(aData));
                    sLogical += sLine.Substring(0, m.Index) + "{#" + m_Literals.Count + "}";
                    m_Literals.Add(aData);
                    sLine = ReadLine();
                    sbResponse.Append(sLine).Append("\r\n");
                }
                sLogical += sLine;
                if (sLogical.StartsWith(sTag + " "))
                {
                    m_response = sbResponse.ToString();
                    if (!sLogical.Substring(sTag.Length + 1).StartsWith("OK"))
                        throw new Exception(sLogical.Substring(sTag.Length + 1));
                    return;
                }
                m_Lines.Add(sLogical);
            }
        }

        private void Write(string sText)
        {
            byte[] aData = s_Latin1.GetBytes(sText);
            m_pStream.Write(aData, 0, aData.Length);
            m_pStream.Flush();
        }

        private string ReadLine()
        {
            MemoryStream ms = new MemoryStream();
            int b;
            while ((b = m_pStream.ReadByte()) != '\n')
            {
                if (b == -1)
                    throw new IOException("The server closed the connection");
                ms.WriteByte((byte)b);
            }
            return s_Latin1.GetString(ms.ToArray()).TrimEnd('\r');
        }
    }
}
