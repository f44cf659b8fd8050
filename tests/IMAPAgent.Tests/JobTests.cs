/*
 * Tests whole runs end to end. Each test fills tagged folders on the test mail server through
 * TestMail, runs Program.Main on a generated site file, and checks the mailbox afterwards. The
 * last test instead drives RunAging directly on the site.xml beside the test binaries and checks
 * what it prints.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;
using static IMAPAgent.Tests.TestMail;

namespace IMAPAgent.Tests
{
    /// <summary>
    /// One test a job, each through the start against the test mail server.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void RulesMoveCopyAndDelete()
        {
            // Five messages test one rule each. "[list] one" is appended already seen and "hello"
            // comes from carol. Two carry delete markers, one in the body and one in the whole
            // message. "big one" has a 3,600-byte body of 50 lines of 70 characters joined by
            // CRLF.
            string t = Tag(), S = "S" + t;
            Append(S, Message("[list] one"), true);
            Append(S, Message("hello", sFrom: "carol@example.com"));
            Append(S, Message("third", "DELETEME please"));
            Append(S, Message("fourth", "PURGE now"));
            Append(S, Message("big one", string.Join("\r\n", Enumerable.Repeat(new string('x', 70), 50))));

            RunAgent(Site(User("r" + t,
                Rule(S, "subject", "^\\[list\\]", "move", "M" + t)
                + Rule(S, "from", "carol@", "copy", "C" + t)
                + Rule(S, "body", "DELETEME", "delete")
                + Rule(S, "message", "PURGE", "delete")
                + Rule(S, "subject", "^big", "move", "B" + t, "SMTB=\"1\""))));

            // The moved message gains an X-IMAP-Agent header naming the user and the upper-cased
            // source folder, keeps its seen flag, and its target folder becomes subscribed.
            var moved = Fetch("M" + t);
            Assert.Single(moved);
            Assert.Contains("Subject: [list] one", Text(moved[0]));
            Assert.Contains("X-IMAP-Agent: r" + t + " \"" + S.ToUpper() + "\"\r\n", Text(moved[0]));
            Assert.False(moved[0].IsNewMessage);
            Assert.Contains("M" + t, Subscribed());
            // The copy leaves "hello" in the source too. With SMTB="1" the big message is not
            // moved, so the source keeps exactly "big one" and "hello" and both marked messages
            // are gone.
            Assert.Equal(new[] { "hello" }, Subjects("C" + t));
            Assert.Equal(new[] { "big one", "hello" }, Subjects(S));
            Assert.Empty(Fetch("B" + t));
        }

        [Fact]
        public void HistoryLeavesHandledMailAndNewRulesActOnIt()
        {
            string t = Tag(), S = "S" + t;
            string sCopy = Rule(S, "subject", "^news", "copy", "C" + t);
            Append(S, Message("news 1"));

            // The second run with the same rule does not copy "news 1" again, so C still holds one
            // message.
            RunAgent(Site(User("h" + t, sCopy)));
            RunAgent(Site(User("h" + t, sCopy)));
            Assert.Single(Fetch("C" + t));

            // With over ten new messages, only the old mail is run again with the added rule.
            for (int i = 2; i <= 12; i++)
                Append(S, Message("news " + i));
            RunAgent(Site(User("h" + t, sCopy + Rule(S, "subject", "^news", "move", "M" + t))));
            // The 12 copies are 1 from the first run plus the 11 new messages, so "news 1" was not
            // copied again. Of the 12 in S, only "news 1" was moved, leaving 11.
            Assert.Equal(12, Fetch("C" + t).Length);
            Assert.Equal(new[] { "news 1" }, Subjects("M" + t));
            Assert.Equal(11, Fetch(S).Length);
        }

        [Fact]
        public void CustomRuleHelperDecides()
        {
            string t = Tag(), S = "S" + t;
            Append(S, Message("first", "MARKER inside"));
            Append(S, Message("second", "nothing"));
            Append("P" + t, Message("third", "whole body"));
            // Both scripts drain standard input. sNo answers 0, a non-match. sBody answers 1 plus
            // a line turning the rule's move into a copy to C, but only when the CustomRule.msg
            // file beside the script holds MARKER.
            string sNo = Script("cat >/dev/null\necho 0");
            string sBody = Script("cat >/dev/null\nif grep -q MARKER \"$(dirname \"$0\")/CustomRule.msg\"; then echo 1; echo move:copy:C" + t + "; else echo 0; fi");

            RunAgent(Site(User("c" + t,
                Rule(S, "subject", sNo, "move", "X" + t, "TestType=\"plugin\"")
                + Rule(S, "body", sBody, "move", "Wrong" + t, "TestType=\"plugin\""))
                + User("d" + t, Rule("P" + t, "subject", Script("cat >/dev/null\necho 1\necho move:move:D" + t), "copy", "X" + t, "TestType=\"plugin\""))));

            // Only "first" matched, and it was copied rather than moved, so both messages stay in
            // S and neither X nor Wrong gets mail.
            Assert.Equal(new[] { "first" }, Subjects("C" + t));
            Assert.Equal(new[] { "first", "second" }, Subjects(S));
            Assert.Empty(Fetch("X" + t));
            Assert.Empty(Fetch("Wrong" + t));
            // The message file the helper read is gone after the run.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(sBody), "CustomRule.msg")));
            // The d user's helper turns its rule's copy into a move to D, so P empties and D holds
            // the whole message, ending in its body.
            Assert.EndsWith("\r\n\r\nwhole body\r\n", Text(Fetch("D" + t).Single()));
            Assert.Empty(Fetch("P" + t));
        }

        [Fact]
        public void AgingByCountSizeAndAge()
        {
            string t = Tag();
            // sNow is the current time in Date header form, so "new" is well under the 30-day
            // limit.
            string sNow = DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            foreach (string s in new[] { "c1", "c2", "c3", "c4" })
                Append("Count" + t, Message(s));
            foreach (string s in new[] { "s1", "s2", "s3" })
                Append("Size" + t, Message(s));
            Append("Age" + t, Message("bad date", sDate: "Tue, 01 Jan 2024 10:00:00 +0000"));
            Append("Age" + t, Message("old"));
            Append("Age" + t, Message("new", sDate: sNow));
            // nSize*5/2 sets the size limit at two and a half messages. Dropping s1 leaves two,
            // which fit.
            int nSize = Message("s1").Length;

            RunAgent(Site(User("a" + t,
                "<Aging Folder=\"Count" + t + "\" maxcount=\"2\"/>"
                + "<Aging Folder=\"Size" + t + "\" totalsize=\"" + (nSize * 5 / 2) + "\"/>"
                + "<Aging Folder=\"Age" + t + "\" age=\"30\"/>")));

            // maxcount 2 on four messages drops the two appended first. Age 30 drops "old", with
            // the fixed default date, but keeps "new" and "bad date", whose weekday does not match
            // its day.
            Assert.Equal(new[] { "c3", "c4" }, Subjects("Count" + t));
            Assert.Equal(new[] { "s2", "s3" }, Subjects("Size" + t));
            Assert.Equal(new[] { "bad date", "new" }, Subjects("Age" + t));
        }

        [Fact]
        public void UsersOwnRulesFileAndMailbox()
        {
            string t = Tag(), S = "S" + t;
            // Both mailboxes get the same four messages, so each user's effect shows in only one
            // of them.
            foreach (string sLogon in new[] { "demo.user", "test.user" })
            {
                string sPwd = sLogon == "demo.user" ? Pwd : "test.pass";
                Append(S, Message("a"), false, sLogon, sPwd);
                Append(S, Message("b"), false, sLogon, sPwd);
                Append("Old" + t, Message("o1"), false, sLogon, sPwd);
                Append("Old" + t, Message("o2"), false, sLogon, sPwd);
            }
            string sOwnFile = WriteFile(User("own" + t, Rule(S, "subject", "^b", "move", "M" + t)
                + "<Aging Folder=\"Old" + t + "\" maxcount=\"1\"/>", "Logon=\"test.user\" pwd=\"test.pass\""), "own.xml");

            // There are three users. "site" has an inline rule on demo.user. "own" takes its rules
            // and aging for test.user from own.xml, which holds a bare User element. "off" has
            // Run="false".
            RunAgent(Site(User("site" + t, Rule(S, "subject", "^a", "move", "M" + t))
                + User("own" + t, "", "Logon=\"test.user\" pwd=\"test.pass\" FilePath=\"" + sOwnFile + "\"")
                + User("off" + t, Rule(S, "subject", "^b", "delete"), "Logon=\"demo.user\" pwd=\"PASSWORD_PLACEHOLDER\" Run=\"false\"")));

            Assert.Equal(new[] { "a" }, Subjects("M" + t));
            Assert.Equal(new[] { "b" }, Subjects(S));
            // demo.user's S keeps "b" and its Old keeps both messages. So the off user's delete
            // rule had no effect, and the aging in own.xml touched only test.user.
            Assert.Equal(new[] { "o1", "o2" }, Subjects("Old" + t));
            Assert.Equal(new[] { "b" }, Subjects("M" + t, "test.user", "test.pass"));
            Assert.Equal(new[] { "a" }, Subjects(S, "test.user", "test.pass"));
            // maxcount 1 keeps the later-appended o2.
            Assert.Equal(new[] { "o2" }, Subjects("Old" + t, "test.user", "test.pass"));
        }

        [Fact]
        public void PasswordFromHelper()
        {
            string t = Tag(), S = "S" + t;
            Append(S, Message("pw"));
            // The helper gets one line, logon:MailServerID:Extra, here "demo.user:local:x", and
            // prints the password only on an exact match.
            string sHelper = Script("read sLine\n[ \"$sLine\" = \"demo.user:local:x\" ] && echo PASSWORD_PLACEHOLDER");

            // The user has no pwd attribute and the defaults give an empty one, so the helper is
            // asked.
            RunAgent(Site(User("p" + t, Rule(S, "subject", "^pw", "move", "M" + t), "Logon=\"demo.user\" Extra=\"x\""),
                "<Defaults pwd=\"\" Extra=\"\" PwdPlugin=\"" + sHelper + "\"/>"));

            Assert.Equal(new[] { "pw" }, Subjects("M" + t));
        }

        [Fact]
        public void LogLevelLeavesOutOrWritesVerboseLines()
        {
            string t = Tag(), S = "S" + t;
            string sSite = Site(User("l" + t, Rule(S, "subject", "^log", "move", "M" + t)));
            Append(S, Message("log 1"));
            // Each run sets the level again, because the log profile is static and outlives a run.
            string sInfo = RunAgent(sSite, "info");
            Append(S, Message("log 2"));
            string sVerbose = RunAgent(sSite, "verbose");

            Assert.DoesNotContain(" verbose: ", sInfo);
            Assert.Contains(" info: ManageFolders: Total new messages: 1", sInfo);
            Assert.Contains(" verbose: ManageFolders: GetMessagesTotalSize: ", sVerbose);
            Assert.Equal(new[] { "log 1", "log 2" }, Subjects("M" + t));
        }

        [Fact]
        public void ManageFolderPrintsAgingFoldersAndInbox()
        {
            // Loads aging for user "demo" from the site.xml in the output directory and calls
            // ManageFolder directly, capturing what it writes to the console.
            RuleData oData = new RuleData();
            oData.LoadAging(Path.Combine(AppContext.BaseDirectory, "site.xml"), "demo");
            RunAging oAging = new RunAging();
            oAging.m_Dict = new ListDictionary { { "demo", oData.AgingRequests } };
            StringWriter oCaught = new StringWriter();
            TextWriter oOut = Console.Out;
            Console.SetOut(oCaught);
            oAging.ManageFolder();
            Console.SetOut(oOut);

            string sOut = oCaught.ToString();
            // The output lists Trash first and includes the UIDVALIDITY from a SELECT answer.
            Assert.StartsWith("Trash\n", sOut);
            Assert.Contains("[UIDVALIDITY ", sOut);
            Assert.DoesNotContain("Error:", sOut);
        }
    }
}
