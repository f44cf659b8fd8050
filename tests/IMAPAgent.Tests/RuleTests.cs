/*
 * Tests single rules in isolation: how the site file reader fills defaults, how repeated moves
 * mark a message, and how helper answers are read. The first test only reads a file; the others
 * run the agent on the test mail server.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static IMAPAgent.Tests.TestMail;

namespace IMAPAgent.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: site file defaults, the agent header and helper answers.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void SiteFileAbsentAttributesKeepDefaults()
        {
            // u1 has no pwd or Extra, so it takes the Defaults. u2 has its own values, Run="false"
            // and a FilePath. A second server is spliced into the Servers list.
            string sPath = WriteFile(Site(
                "<User Name=\"u1\" Logon=\"l1\"><Rule SourceFolder=\"INBOX\" Regex=\"x\" Action=\"delete\"/>"
                + "<Rule SourceFolder=\"INBOX\" Regex=\"y\" Action=\"copy\" SMTB=\"5\"/><Rule SourceFolder=\"Other\" Regex=\"z\" Action=\"move\"/>"
                + "<Aging Folder=\"Trash\" age=\"3\" Run=\"false\"/></User>"
                + "<User Name=\"u2\" Logon=\"l2\" pwd=\"own\" Extra=\"e2\" Run=\"false\" FilePath=\"u2.xml\"/>",
                "<Defaults pwd=\"dpw\" Extra=\"dx\" PwdPlugin=\"/bin/helper\"/>")
                .Replace("</Servers>", "<Server ID=\"second\" Host=\"h2\" Port=\"1143\"/></Servers>"));
            RuleData oSite = new RuleData();
            oSite.IsSiteInfo = true;
            // With IsSiteInfo set, loading fills the server table, the defaults and the whole user
            // list, not only u1.
            oSite.LoadRules(sPath, "u1");
            oSite.LoadAging(sPath, "u1");

            Assert.Equal("127.0.0.1", oSite.m_DefaultServer.Host);
            Assert.Equal(1143, ((IMAPServer)oSite.m_Servers["second"]).Port);
            Assert.Equal("/bin/helper", oSite.m_UserDefaults.PwdPlugin);
            User u1 = oSite.UserList[0], u2 = oSite.UserList[1];
            // bRun defaults to true, and bUseFile is true only when FilePath is given.
            Assert.Equal(new object[] { "dpw", "dx", true, false }, new object[] { u1.pwd, u1.Extra, u1.bRun, u1.bUseFile });
            Assert.Equal(new object[] { "own", "e2", false, true, "u2.xml" }, new object[] { u2.pwd, u2.Extra, u2.bRun, u2.bUseFile, u2.FilePath });

            // Rules are grouped by SourceFolder in file order. An absent SMTB or SMWA stays null,
            // TestType defaults to "regex", Number to 0 and SearchScope to header.
            RulePatterns oInbox = (RulePatterns)oSite.m_MoveDict["INBOX"];
            Assert.Equal(new[] { "x", "y" }, oInbox.Cast<RulePattern>().Select(p => p.Regex));
            Assert.Single((RulePatterns)oSite.m_MoveDict["Other"]);
            Assert.Equal(new object[] { null, null, "regex", 0, RuleSearchScope.header }, new object[] { oInbox[0].SMTB, oInbox[0].SMWA, oInbox[0].TestType, oInbox[0].Number, oInbox[0].SearchScope });
            Assert.Equal("5", oInbox[1].SMTB);
            AgingPattern oAging = (AgingPattern)oSite.m_AgingDict["Trash"];
            // The aging entry keeps age 3, leaves the absent limits at 0 and reads Run into bRun.
            Assert.Equal(new object[] { 3, 0, 0, false }, new object[] { oAging.age, oAging.totalsize, oAging.maxcount, oAging.bRun });
        }

        [Fact]
        public void MovedTwiceKeepsOneAgentHeaderWithBothFolders()
        {
            string t = Tag(), S = "S" + t, A = "A" + t, B = "B" + t;
            Append(S, Message("twice"));

            // The second rule's source is the first rule's target, so one run moves the message
            // from S to A to B.
            RunAgent(Site(User("m" + t, Rule(S, "subject", "twice", "move", A) + Rule(A, "subject", "twice", "move", B))));

            Assert.Empty(Fetch(S));
            Assert.Empty(Fetch(A));
            string sMessage = Text(Fetch(B).Single());
            Assert.Single(Regex.Matches(sMessage, "X-IMAP-Agent:"));
            // There is no second header. The one X-IMAP-Agent line lists both source folders in
            // order, upper-cased, as the last header line before the body.
            Assert.Contains("X-IMAP-Agent: m" + t + " \"" + S.ToUpper() + "\" \"" + A.ToUpper() + "\"\r\n\r\ntext", sMessage);
        }

        [Fact]
        public void HelperErrorOrNothingIsNoMatchAndBareMatchKeepsRuleAction()
        {
            string t = Tag(), S = "S" + t;
            Append(S, Message("plug"));
            // sError prints ERROR and writes to standard error, sNothing prints nothing, and
            // sBareMatch prints only 1.
            string sError = Script("cat >/dev/null\necho ERROR\necho broken >&2");
            string sNothing = Script("cat >/dev/null");
            string sBareMatch = Script("cat >/dev/null\necho 1");

            string sOut = RunAgent(Site(User("e" + t,
                Rule(S, "subject", sError, "move", "X" + t, "TestType=\"plugin\"")
                + Rule(S, "subject", sNothing, "move", "X" + t, "TestType=\"plugin\"")
                + Rule(S, "subject", sBareMatch, "copy", "C" + t, "TestType=\"plugin\""))), "verbose");

            // The helper's standard error is logged at error level without an exception, and the
            // first two helpers count as no match, so X stays empty.
            Assert.Contains("error: CustomRule: STDERR: broken", sOut);
            Assert.DoesNotContain("Plugin Exception", sOut);
            Assert.Empty(Fetch("X" + t));
            // A bare 1 is a match that keeps the rule's own copy action, so the message is in C
            // and still in S.
            Assert.Equal(new[] { "plug" }, Subjects("C" + t));
            Assert.Equal(new[] { "plug" }, Subjects(S));
        }
    }
}
