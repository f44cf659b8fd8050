/*
 * Turns an XML settings file into lookup tables for the agent. LoadRules loads the file into m_doc
 * and, when IsSiteInfo is set, first gathers Server elements into m_Servers, the Defaults element
 * into m_UserDefaults and User elements into UserList; GetDefaults runs before GetUserList so
 * users with an empty pwd or Extra can take the defaults. Both modes then collect the named user's
 * Rule elements into m_MoveDict, grouped by source folder. LoadAging reuses m_doc and fills
 * m_AgingDict and AgingRequests from the user's Aging elements. Nothing here clears the
 * dictionaries, so repeated loads add to what earlier loads put there.
 */
using System;
using System.Xml;
using System.Collections.Specialized;

using LumiSoft.Net.IMAP.Client;


namespace IMAPAgent
{
    /// <summary>
    /// Holds settings loaded from an XML file: the site's servers, defaults and users, or one
    /// user's rules and aging. Attributes are named as the fields they fill; an absent one leaves
    /// the field's own default.
    /// </summary>
    public class RuleData
    {
        /// <summary>
        /// Site-wide fallbacks read from the Defaults element; GetUserList copies only pwd and
        /// Extra from it into each User.
        /// </summary>
        public struct UserDefaults
        {
            public string pwd;
            public string Extra;
            public string PwdPlugin;
        }

        /// <summary>
        /// Must be set before LoadRules for servers, defaults and the user list to be read;
        /// otherwise only rules are loaded.
        /// </summary>
        public bool IsSiteInfo = false;
        /// <summary>
        /// Replaced by each GetAging call, with an empty list when the user has no element.
        /// </summary>
        public AgingPatterns AgingRequests=null;
        public Users UserList = null;
        public IMAPServer m_DefaultServer;
        public ListDictionary m_MoveDict = new ListDictionary();
        /// <summary>
        /// Maps a Folder name to its AgingPattern; a later Aging element for the same folder
        /// overwrites an earlier one.
        /// </summary>
        public ListDictionary m_AgingDict = new ListDictionary();
        public ListDictionary m_Servers = new ListDictionary();
        public XmlDocument m_doc = new XmlDocument();
        public UserDefaults m_UserDefaults = new UserDefaults();

        public RuleData()
        {

        }

        /// <summary>
        /// GetAttribute returns an empty string for a missing attribute, so this helper is what
        /// lets an omitted attribute keep the field's initial value: a Rule without TestType stays
        /// "regex", while TestType="" sets it to empty.
        /// </summary>
        private static string Attr(XmlElement oElem, string sName, string sDefault)
        {
            return oElem.HasAttribute(sName) ? oElem.GetAttribute(sName) : sDefault;
        }

        /// <summary>
        /// The user's User element: in the site file one of its users, in a user's own file the
        /// root.
        /// </summary>
        private XmlElement GetUserElement(string user)
        {
            // GetElementsByTagName searches the whole document at any depth, so the first User
            // with a matching Name wins.
            foreach (XmlElement oElem in m_doc.GetElementsByTagName("User"))
            {
                if (oElem.GetAttribute("Name") == user)
                    return oElem;
            }
            return null;
        }

        private bool GetServers()
        {
            foreach (XmlElement oElem in m_doc.GetElementsByTagName("Server"))
            {
                IMAPServer oServer = new IMAPServer();
                oServer.Host = oElem.GetAttribute("Host");
                // An absent or non-numeric Port makes Convert.ToInt32 throw FormatException, which
                // leaves LoadRules by exception.
                oServer.Port = Convert.ToInt32(oElem.GetAttribute("Port"));
                // Keyed by the ID attribute; ListDictionary.Add throws ArgumentException if two
                // servers share an ID, including when the same file is loaded twice.
                m_Servers.Add(oElem.GetAttribute("ID"), oServer);
                if (m_DefaultServer == null)
                    m_DefaultServer = oServer;
            }
            return m_DefaultServer != null;
        }

        /// <summary>
        /// Reads the user's rules and groups them by SourceFolder into m_MoveDict.
        /// </summary>
        private RulePatterns GetRules(string user)
        {
            RulePatterns tmpList = new RulePatterns();
            XmlElement oUser = GetUserElement(user);
            if (oUser == null)
                return tmpList;
            foreach (XmlElement oElem in oUser.GetElementsByTagName("Rule"))
            {
                RulePattern oPat = new RulePattern();
                oPat.Number = Convert.ToInt32(Attr(oElem, "Number", oPat.Number.ToString()));
                // Enum.Parse is case-sensitive here and throws ArgumentException on a name the
                // enum lacks; when the attribute is absent, the default value's own name is parsed
                // back.
                oPat.SearchScope = (RuleSearchScope)Enum.Parse(typeof(RuleSearchScope), Attr(oElem, "SearchScope", oPat.SearchScope.ToString()));
                oPat.TestType = Attr(oElem, "TestType", oPat.TestType);
                oPat.SourceFolder = Attr(oElem, "SourceFolder", oPat.SourceFolder);
                oPat.MoveTo = Attr(oElem, "MoveTo", oPat.MoveTo);
                oPat.Regex = Attr(oElem, "Regex", oPat.Regex);
                oPat.Action = (RuleAction)Enum.Parse(typeof(RuleAction), Attr(oElem, "Action", oPat.Action.ToString()));
                oPat.SMTB = Attr(oElem, "SMTB", oPat.SMTB);
                oPat.SMWA = Attr(oElem, "SMWA", oPat.SMWA);
                // Each rule goes both into the returned list and into its folder's group in
                // m_MoveDict; both hold the same object.
                tmpList.Add(oPat);

                // The ListDictionary indexer returns null for an unknown key, which starts a new
                // group.
                RulePatterns oFolderRules = (RulePatterns)m_MoveDict[oPat.SourceFolder];
                if (oFolderRules == null)
                {
                    oFolderRules = new RulePatterns();
                    m_MoveDict.Add(oPat.SourceFolder, oFolderRules);
                }
                oFolderRules.Add(oPat);
            }
            return tmpList;
        }

        /// <summary>
        /// Reads the user's aging into m_AgingDict, keyed by Folder, and AgingRequests.
        /// </summary>
        private AgingPatterns GetAging(string user)
        {
            AgingPatterns tmpList = new AgingPatterns();
            XmlElement oUser = GetUserElement(user);
            if (oUser != null)
            {
                foreach (XmlElement oElem in oUser.GetElementsByTagName("Aging"))
                {
                    AgingPattern oPat = new AgingPattern();
                    oPat.Folder = oElem.GetAttribute("Folder");
                    // Each limit falls back to AgingPattern's own initial value when the attribute
                    // is absent; a non-numeric value throws FormatException.
                    oPat.age = Convert.ToInt32(Attr(oElem, "age", oPat.age.ToString()));
                    oPat.totalsize = Convert.ToInt32(Attr(oElem, "totalsize", oPat.totalsize.ToString()));
                    oPat.maxcount = Convert.ToInt32(Attr(oElem, "maxcount", oPat.maxcount.ToString()));
                    // Only the exact text "false" disables a folder; an absent Run attribute, or
                    // "False", leaves it enabled.
                    oPat.bRun = oElem.GetAttribute("Run") != "false";
                    tmpList.Add(oPat);
                    m_AgingDict[oPat.Folder] = oPat;
                }
            }
            AgingRequests = tmpList;
            return tmpList;
        }

        public bool LoadRules(string sFilePath, string sUsercode)
        {
            // XmlDocument.Load throws on a missing file or malformed XML, and the exception
            // reaches the caller.
            m_doc.Load(sFilePath);
            if (IsSiteInfo)
            {
                GetServers();
                GetDefaults();
                UserList = GetUserList();
            }
            // Runs in both modes: in the site file the user is found among its User elements, in a
            // user's own file at the root.
            GetRules(sUsercode);

            return true;
        }

        public bool LoadAging(string sFilePath, string sUsercode)
        {
            m_doc.Load(sFilePath);
            GetAging(sUsercode);

            return true;
        }

        private void GetDefaults()
        {
            // The XmlNodeList indexer returns null when there is no Defaults element, leaving
            // m_UserDefaults unset.
            XmlElement oElem = (XmlElement)m_doc.GetElementsByTagName("Defaults")[0];
            if (oElem == null)
                return;
            m_UserDefaults.pwd = oElem.GetAttribute("pwd");
            m_UserDefaults.Extra = oElem.GetAttribute("Extra");
            m_UserDefaults.PwdPlugin = oElem.GetAttribute("PwdPlugin");
        }

        /// <summary>
        /// The site's users; an empty or absent pwd or Extra falls back to m_UserDefaults.
        /// </summary>
        private Users GetUserList()
        {
            Users tmpList = new Users();
            foreach (XmlElement oElem in m_doc.GetElementsByTagName("User"))
            {
                User oUser = new User();
                oUser.Name = oElem.GetAttribute("Name");
                oUser.Logon = oElem.GetAttribute("Logon");
                oUser.pwd = oElem.GetAttribute("pwd");
                if (oUser.pwd == "")
                    oUser.pwd = m_UserDefaults.pwd;
                oUser.Extra = oElem.GetAttribute("Extra");
                if (oUser.Extra == "")
                    oUser.Extra = m_UserDefaults.Extra;
                oUser.MailServerID = oElem.GetAttribute("MailServerID");
                oUser.bRun = oElem.GetAttribute("Run") != "false";
                oUser.FilePath = oElem.GetAttribute("FilePath");
                oUser.bUseFile = oUser.FilePath != "";
                tmpList.Add(oUser);
            }
            return tmpList;
        }
    }

    /// <summary>
    /// One filtering rule as read from a Rule element. Plugin.CustomRule can overwrite Action and
    /// MoveTo on the instance it receives, and the change is visible through every list holding
    /// that object.
    /// </summary>
    [Serializable()]
    public class RulePattern
    {
        public int Number=0;
        public RuleSearchScope SearchScope;
        public string TestType="regex";
        public string SourceFolder;
        public string MoveTo;
        public string Regex;
        public bool IsNew;
        public RuleAction Action;
        public string SMTB=null;
        public string SMWA=null;

        public virtual string AMethod()
        {
            return "This Rule's Number is : " + Number.ToString();
        }
    }
}
