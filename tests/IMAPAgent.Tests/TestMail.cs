using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LumiSoft.Net.IMAP.Client;
using Xunit;

// The tests share the test mail server, the console and the log level.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IMAPAgent.Tests
{
    /// <summary>
    /// Writes site files and mail for a test, runs the start on them and reads the mailbox back.
    /// Each test names its users and folders with a tag of its own, so no run sees another's mail.
    /// </summary>
    static class TestMail
    {
        /// <summary>
        /// The default mailbox that Append, Fetch, Subjects and Subscribed use.
        /// </summary>
        public const string Logon = "demo.user", Pwd = "PASSWORD_PLACEHOLDER";

        public static string Tag()
        {
            // Eight hex digits of a new GUID, used in folder and user names.
            return Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static string Message(string sSubject, string sBody = "text", string sFrom = "alice@example.com", string sDate = "Mon, 01 Jan 2024 10:00:00 +0000")
        {
            // Builds a minimal CRLF message. The fixed default Date is old enough for the 30-day
            // aging test to remove it.
            return "From: " + sFrom + "\r\nTo: demo@example.com\r\nSubject: " + sSubject + "\r\nDate: " + sDate + "\r\n\r\n" + sBody + "\r\n";
        }

        static IMAP_Client Connect(string sLogon, string sPwd)
        {
            IMAP_Client oConn = new IMAP_Client();
            oConn.Connect("127.0.0.1", 143);
            oConn.Authenticate(sLogon, sPwd);
            return oConn;
        }

        public static void Append(string sFolder, string sMessage, bool bSeen = false, string sLogon = Logon, string sPwd = Pwd)
        {
            IMAP_Client oConn = Connect(sLogon, sPwd);
            try
            {
                // Creating the folder first lets a message go into a new folder; the failure when
                // it already exists is ignored.
                oConn.CreateFolder(sFolder);
            }
            catch (Exception)
            { }
            oConn.StoreMessage(sFolder, Encoding.ASCII.GetBytes(sMessage), bSeen);
            oConn.Disconnect();
        }

        /// <summary>The folder's messages, none when it does not exist.</summary>
        public static IMAP_FetchItem[] Fetch(string sFolder, string sLogon = Logon, string sPwd = Pwd)
        {
            IMAP_Client oConn = Connect(sLogon, sPwd);
            try
            {
                oConn.SelectFolder(sFolder);
                // Fetches by UID from 1 to int.MaxValue, taking whole messages through BODY.PEEK,
                // so reading does not mark them seen.
                return oConn.FetchMessages(1, int.MaxValue, true, false, false);
            }
            catch (Exception)
            {
                // Any failure, such as SELECT of a missing folder, gives an empty array.
                return new IMAP_FetchItem[0];
            }
            finally
            {
                oConn.Disconnect();
            }
        }

        public static string Text(IMAP_FetchItem oItem)
        {
            return Encoding.ASCII.GetString(oItem.Data);
        }

        public static string[] Subjects(string sFolder, string sLogon = Logon, string sPwd = Pwd)
        {
            // The subject is taken up to the CR of its line, and the list is sorted, so checks do
            // not depend on server order.
            return Fetch(sFolder, sLogon, sPwd).Select(i => Regex.Match(Text(i), "Subject: (.*)\r").Groups[1].Value).OrderBy(s => s).ToArray();
        }

        public static string[] Subscribed()
        {
            IMAP_Client oConn = Connect(Logon, Pwd);
            string[] aFolders = oConn.GetSubscribedFolders();
            oConn.Disconnect();
            return aFolders;
        }

        public static string Site(string sUsers, string sDefaults = "")
        {
            // Every site has one server, ID "local", at the test server; sDefaults goes between
            // Servers and Users.
            return "<IMAPAgent><Servers><Server ID=\"local\" Host=\"127.0.0.1\" Port=\"143\"/></Servers>" + sDefaults + "<Users>" + sUsers + "</Users></IMAPAgent>";
        }

        public static string User(string sName, string sInner, string sAttributes = "Logon=\"demo.user\" pwd=\"PASSWORD_PLACEHOLDER\"")
        {
            // By default the user logs on to the shared demo mailbox on that server.
            return "<User Name=\"" + sName + "\" MailServerID=\"local\" " + sAttributes + ">" + sInner + "</User>";
        }

        public static string Rule(string sSource, string sScope, string sRegex, string sAction, string sMoveTo = "", string sMore = "")
        {
            // MoveTo is always written, empty for delete, and sMore adds raw attributes such as
            // TestType or SMTB.
            return "<Rule SourceFolder=\"" + sSource + "\" SearchScope=\"" + sScope + "\" Regex=\"" + sRegex + "\" Action=\"" + sAction + "\" MoveTo=\"" + sMoveTo + "\" " + sMore + "/>";
        }

        public static string WriteFile(string sText, string sName = null)
        {
            // Each call makes its own directory, so several helper.sh or site.xml files never
            // overwrite each other. A helper's sibling files, such as CustomRule.msg, stay its
            // own.
            string sPath = Path.Combine(Path.GetTempPath(), "imapagent-" + Tag(), sName ?? "site.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.WriteAllText(sPath, sText);
            return sPath;
        }

        /// <summary>A shell script that a rule or the defaults name as their helper.</summary>
        public static string Script(string sBody)
        {
            string sPath = WriteFile("#!/bin/sh\n" + sBody + "\n", "helper.sh");
            // Owner read, write and execute, so the agent can run the script directly;
            // File.SetUnixFileMode works only on Unix.
            File.SetUnixFileMode(sPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return sPath;
        }

        /// <summary>Runs the start on the site file at the log level and returns what it printed.</summary>
        public static string RunAgent(string sSite, string sLevel = "info")
        {
            string sPath = WriteFile(sSite);
            TextWriter oOut = Console.Out;
            StringWriter oCaught = new StringWriter();
            Console.SetOut(oCaught);
            try
            {
                // A level is always passed, so each run resets the static log level. Console.Out
                // is restored even when Main throws, and the exception still reaches the test.
                Program.Main(new string[] { sPath, sLevel });
            }
            finally
            {
                Console.SetOut(oOut);
            }
            return oCaught.ToString();
        }
    }
}
