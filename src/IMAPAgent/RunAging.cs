/*
 * Enforces per-folder size, count and age limits on one user's IMAP mailbox. ManageFolders
 * connects with m_Server and m_User, then for each enabled entry of m_AgingDict selects the
 * folder, lists its UIDs and deletes through DeleteMsg in three passes that share one cursor: by
 * size until the folder's total falls under totalsize, by count until at most maxcount entries are
 * left, then by Date header for messages older than age days. m_Server, m_User and m_AgingDict
 * must be set before the call. ManageFolder is a separate console routine that prints the folders
 * in m_Dict and queries a fixed server.
 */
using System;
using System.Text;
using LumiSoft.Net.IMAP.Client;
using LumiSoft.Net.Mime;

using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Specialized;

namespace IMAPAgent
{
    public class RunAging
    {
        public Hashtable h = new Hashtable();
        public ListDictionary m_Dict;
        public ListDictionary m_AgingDict;
        public IMAPServer m_Server;
        public User m_User;
        /// <summary>
        /// The one connection used by ManageFolders and DeleteMsg; deletes act on whichever folder
        /// ManageFolders last selected.
        /// </summary>
        private IMAP_Client m_Conn = new IMAP_Client();
        private IMAP_Client m_Conn2 = new IMAP_Client();
        private string m_curFolder = null;
        private ArrayList m_CurFilters;
        private ListDictionary m_IMAPfolders;
        private int m_HeaderLength;
        private byte m_Headers;
        private byte[] m_MsgHeader;
        private byte[] m_SplitHeader;
        private byte[] m_SplitAgentHeader;


        public RunAging()
        {

        }


        public void DisconnectIMAP()
        {
            m_Conn.Disconnect();
        }

        public void ManageFolders()
        {
            try
            {
                ArrayList uids = new ArrayList();
                ArrayList muids = new ArrayList();
                int cnt;
                int total_size=0;
                int msg_size=0;
                int msg_age=0;
                IMAP_FetchItem[] items=null;
                Regex r;
                Match m;
                string users_uids;

                LogThis.Log.LogHeader(LogThis.elogprofile.primary,"ManageFolders: Connecting to mailserver: (" + m_Server.Host + "), User: ( " + m_User.Logon + ").",LogThis.elogheaderlevel.Level_2);
                // Disconnecting first lets the same instance be run again on a fresh session.
                m_Conn.Disconnect();
                m_Conn.Connect(m_Server.Host,m_Server.Port);
                // A failed connect or login throws into the outer catch, which logs it and ends
                // all folder work for this user.
                m_Conn.Authenticate(m_User.Logon,m_User.pwd);
                m_Conn.GetFolderSeparator();

                foreach (DictionaryEntry de in m_AgingDict)
                {
                    LogThis.Log.LogHeader(LogThis.elogprofile.primary,"ManageFolders: IMAP Folder: " + de.Key, LogThis.elogheaderlevel.Level_3);
                    AgingPattern p = (AgingPattern)m_AgingDict[de.Key];
                    if (p.bRun == false)
                    {
                        LogThis.Log.LogThis(LogThis.elogprofile.primary,"ManageFolders: Skipping folder: " + de.Key, LogThis.eloglevel.warn);
                        continue;
                    }

                    //Aging
                    
                    if (p.age > 0 | p.totalsize > 0 | p.maxcount > 0)
                    {
                        // Reached only when at least one of age, totalsize or maxcount is
                        // positive; a folder with all three at zero is left alone.
                        LogThis.Log.LogThis(LogThis.elogprofile.primary,"ManageFolders: Selecting IMAP folder: " + de.Key, LogThis.eloglevel.verbose);
                        if (m_Conn.SelectedFolder!=(string)de.Key)
                        {
                            try
                            {
                                m_Conn.SelectFolder((string)de.Key);
                                LogThis.Log.LogThis(LogThis.elogprofile.primary, "ManageFolders: SelectFolder: " + m_Conn.m_response, LogThis.eloglevel.verbose);
                                total_size = m_Conn.GetMessagesTotalSize();
                                LogThis.Log.LogThis(LogThis.elogprofile.primary,"ManageFolders: GetMessagesTotalSize: "+total_size,LogThis.eloglevel.verbose);
                            }
                            catch (Exception)
                            {
                                LogThis.Log.LogThis(LogThis.elogprofile.primary,"ManageFolders: Selected folder does not exist: " + m_Conn.m_response, LogThis.eloglevel.verbose);
                                // A folder that can't be selected, such as one that does not
                                // exist, moves on to the next aging entry.
                                continue;
                            }
                        }
                        m_curFolder = m_Conn.SelectedFolder;
                        // Rechecks the selection so that the passes below run only against the
                        // folder named by this entry.
                        if (m_curFolder!=(string)de.Key)
                        {
                            LogThis.Log.LogThis(LogThis.elogprofile.primary, "ManageFolders: Wasn't able to select IMAP mailbox folder: " + de.Key, LogThis.eloglevel.error);
                            continue;
                        }

                        // With only a size limit, a folder already under it needs no work:
                        // totalsize 5000000 and a total of 3000000 skips it.
                        if (total_size < p.totalsize & p.maxcount == 0 & p.age == 0)
                        {
                            continue;
                        }
                        
                        // The raw server response; the regex below pulls out the UID numbers as
                        // strings.
                        users_uids = m_Conn.GetUIDs();

                        uids = new ArrayList();
                        Regex test = new Regex("UID.(\\d+)");
                        foreach (Match NextMatch in test.Matches(users_uids))
                        {
                            if (NextMatch.Success)
                            {
                                // Match text such as "UID 42" splits on the space, keeping "42".
                                uids.Add(NextMatch.Value.Split(new char[]{' '})[1]);
                            }
                        }

                        if(uids.Count==0)
                        {
                            continue;
                        }

                        // cnt is one cursor for all three passes, so each pass starts where the
                        // previous one stopped and earlier entries are not looked at again.
                        cnt=0;
                        if (p.totalsize > 0)
                        {
                            // Deletes from the front of the UID list while the total is still at
                            // or over the limit. With a limit of 100, a total of 130 and first
                            // sizes 20 and 15, it deletes two messages (130 to 110 to 95) and
                            // stops with cnt at 2.
                            for(cnt=0; cnt<uids.Count; cnt++)
                            {
                                if (total_size < p.totalsize)
                                    break;
                                //Looping here over all uids, get date and determine if year ago, delete and update cnt
                                items = m_Conn.FetchMessages(Convert.ToInt32(uids[cnt]), Convert.ToInt32(uids[cnt]), true, true, false);
                                if (items.Length==0)
                                {
                                    LogThis.Log.LogThis(LogThis.elogprofile.primary,"ManageFolders: Msg.Length = zero, message won't be processed.",LogThis.eloglevel.warn);
                                    // An unfetchable UID is passed over and total_size is not
                                    // reduced for it.
                                    continue;
                                }

                                msg_size = items[0].Size;
                                total_size -= msg_size;

                                DeleteMsg(items[0].UID.ToString());
                                // null marks an entry as deleted in the list.
                                uids[cnt] = null;
                            }
                        }

                        // Moves the cursor past an entry marked deleted before the next pass
                        // starts.
                        if (cnt < uids.Count && uids[cnt] == null)
                            cnt++;

                        if (p.maxcount > 0)
                        {
                            // Counts list entries from the cursor to the end. With 10 UIDs, cnt at
                            // 2 and maxcount 5, it deletes entries 2, 3 and 4 (8, 7 and 6 left)
                            // and stops at cnt 5.
                            for (;cnt<uids.Count;cnt++)
                            {
                                //Looping here over all uids, get date and determine if year ago, delete and update cnt
                                if ((uids.Count-cnt) <= p.maxcount)
                                {        
                                    break;
                                }

                                items = m_Conn.FetchMessages(Convert.ToInt32(uids[cnt]),Convert.ToInt32(uids[cnt]),true,true,false);
                                if (items.Length==0)
                                {
                                    LogThis.Log.LogThis(LogThis.elogprofile.primary,"ManageFolders: Msg.Length = zero, message won't be processed.",LogThis.eloglevel.warn);
                                    // A skipped entry still counts toward what is left, so fewer
                                    // than the surplus may be deleted.
                                    continue;
                                }

                                DeleteMsg(items[0].UID.ToString());
                                uids[cnt] = null;
                            }
                        }

                        if (cnt < uids.Count && uids[cnt] == null)
                            cnt++;

                        if (p.age > 0)
                        {
                            // Checks every remaining message; those that cannot be fetched or have
                            // no valid Date header are kept.
                            for(;cnt<uids.Count;cnt++)
                            {
                                //Looping here over all uids, get date and determine if year ago, delete and update cnt
                                items = m_Conn.FetchMessages(Convert.ToInt32(uids[cnt]),Convert.ToInt32(uids[cnt]),true,true,false);
                                if (items.Length == 0)
                                {
                                    LogThis.Log.LogThis(LogThis.elogprofile.primary,"ManageFolders: Msg.Length = zero, message won't be processed.",LogThis.eloglevel.warn);
                                    continue;
                                }

                                string tmpstr;
                                // ASCII decoding turns every non-ASCII byte into '?', which is
                                // enough to find the Date header.
                                tmpstr = ByteArrayToStr(items[0].Data);
                                
                                // Captures weekday, day, month, year and time from a "Date:"
                                // header and leaves out the zone, so the time is parsed without
                                // one.
                                r = new Regex("Date: ([a-zA-Z]{3}, \\d?\\d [a-zA-Z]{3} \\d+ \\d\\d:\\d\\d:\\d\\d).*");
                                m = r.Match(tmpstr);
                                DateTime dt;
                                if (m.Success && DateTime.TryParse(m.Groups[1].Value,System.Globalization.DateTimeFormatInfo.InvariantInfo,System.Globalization.DateTimeStyles.AllowWhiteSpaces,out dt))
                                {                        
                                    // Abs counts a future date by its distance too, and Days drops
                                    // the fraction: 30 days 23 hours gives 30. Deletion needs
                                    // strictly more days than age, so with age 30 a 30-day message
                                    // stays and a 31-day one goes.
                                    TimeSpan ts = dt.Subtract(DateTime.Now);
                                    msg_age = System.Math.Abs(ts.Days);
                                    if (p.age < msg_age)
                                    {
                                        DeleteMsg(items[0].UID.ToString());
                                        uids[cnt] = null;
                                    }
                                }
                                else
                                {
                                    // Parsed only to put the subject in the warning.
                                    MimeParser mp = new MimeParser(items[0].Data);
                                    LogThis.Log.LogThis(LogThis.elogprofile.primary,"ManageFolders: Message date couldn't be parsed: Subject: "+mp.Subject,LogThis.eloglevel.warn);
                                    continue;
                                }                            
                            }
                        }
                    }
                }
                m_Conn.Disconnect();
            }
            catch (Exception ex)
            {
                // Any failure ends processing for this user and is logged at info level with its
                // message.
                LogThis.Log.LogThis(LogThis.elogprofile.primary,"ManageFolders: User("+m_User.Logon+") "+ex.Message,LogThis.eloglevel.info);
            }
            // Runs after both the normal path and the catch, so an exception mid-loop still ends
            // the session.
            m_Conn.Disconnect();
        }

        /// <summary>
        /// Deletes one message by UID; on failure logs the server's last response and returns false
        /// instead of throwing.
        /// </summary>
        private Boolean DeleteMsg(string sUID)
        {
            try
            {
                m_Conn.DeleteMessages(Convert.ToInt32(sUID),Convert.ToInt32(sUID),true);
            }
            catch (Exception)
            {
				LogThis.Log.LogThis(LogThis.elogprofile.primary,"DeleteMsg: Failed to delete message: UID=" + Convert.ToInt32(sUID),LogThis.eloglevel.error);
				LogThis.Log.LogThis(LogThis.elogprofile.primary,"DeleteMsg: Mailserver returned: " + m_Conn.m_response,LogThis.eloglevel.verbose);
                return false;
            }
            return true;
        }

        /// <summary>
        /// ASCIIEncoding maps each byte above 127 to '?'; a null array makes GetString throw
        /// ArgumentNullException.
        /// </summary>
        public static string ByteArrayToStr(byte[] barr) 
        { 
            ASCIIEncoding ascii = new ASCIIEncoding(); 
            return ascii.GetString(barr); 
        } 

        /// <summary>
        /// Console routine, independent of ManageFolders: prints the folder of every AgingPattern
        /// in m_Dict, runs a sample regex, then logs in to a fixed server, selects INBOX and prints
        /// its counts and total size. Any exception is caught and printed.
        /// </summary>
        public void ManageFolder()
        {
            try
            {
                IMAP_Client oConn = new IMAP_Client();
                string tmpstr;

                AgingPatterns tmpPatterns;
                foreach (DictionaryEntry de in m_Dict)
                {
                    // Each value of m_Dict must be an AgingPatterns, otherwise the cast throws and
                    // the catch prints the error.
                    tmpPatterns = (AgingPatterns)de.Value;
                    foreach (AgingPattern p in tmpPatterns)
                    {
                        Console.WriteLine(p.Folder);
                    }
                }

                // Finds "abc" in "123abc456" and prints 3, "abc" and 3.
                Regex r = new Regex("abc");
                Match m = r.Match ("123abc456");
                if (m.Success)
                {
                    Console.WriteLine ("Found match at position "+m.Index);
                    Console.WriteLine (m.Value);
                    Console.WriteLine (m.Length);
                }

                oConn.Connect("127.0.0.1",143);
                oConn.Authenticate("demo.user","PASSWORD_PLACEHOLDER");
                oConn.GetFolderSeparator();
                oConn.GetSubscribedFolders();
                oConn.SelectFolder("INBOX");
                Console.WriteLine (oConn.m_response);

                tmpstr=oConn.SelectedFolder;
                Console.WriteLine(oConn.RecentMessagesCount);
                Console.WriteLine(oConn.GetMessagesTotalSize());
                Console.WriteLine(oConn.MessagesCount);
                tmpstr = oConn.GetUIDs();
                
                // Only reports whether and where "UID" occurs in the GetUIDs response.
                r = new Regex("UID");
                m = r.Match (tmpstr);
                if (m.Success)
                {
                    Console.WriteLine ("Found match at position "+m.Index);
                    Console.WriteLine (m.Value);
                    Console.WriteLine (m.Length);
                }
                oConn.Disconnect();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error:" + ex.Message);
            }
        }
    }
}
