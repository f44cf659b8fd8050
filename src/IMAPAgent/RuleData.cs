using System;
using System.Xml;
using System.Collections.Specialized;

using LumiSoft.Net.IMAP.Client;


namespace IMAPAgent
{
    /// <summary>
    /// Holds settings loaded from an XML file; the private loaders return empty results, so loading
    /// only parses the document.
    /// </summary>
    public class RuleData
    {
        public struct UserDefaults
        {
            public string pwd;
            public string Extra;
        }

        public bool IsSiteInfo = false;
        public AgingPatterns AgingRequests=null;
        public Users UserList = null;
        public IMAPServer m_DefaultServer;
        public ListDictionary m_MoveDict = new ListDictionary();
        public ListDictionary m_AgingDict = new ListDictionary();
        public ListDictionary m_Servers = new ListDictionary();
        public XmlDocument m_doc = new XmlDocument();
        public UserDefaults m_UserDefaults = new UserDefaults();

        public RuleData()
        {

        }

        private bool GetServers()
        {
            return false;
        }

        private RulePatterns GetRules(string user)
        {
            RulePatterns tmpList = new RulePatterns();
            return tmpList;
        }

        private AgingPatterns GetAging(string user)
        {
            AgingPatterns tmpList = new AgingPatterns();
            return tmpList;
        }

        public bool LoadRules(string sFilePath, string sUsercode)
        {
            // The same XmlDocument is reused, so each load replaces whatever was loaded before.
            m_doc.Load(sFilePath);
            // Server entries are read only for site-level data.
            if (IsSiteInfo)
                GetServers();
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
        }

        private Users GetUserList()
        {
            Users tmpList = new Users();
            return tmpList;
        }
    }

    /// <summary>
    /// Serializable so that patterns can be stored and copied as a whole.
    /// </summary>
    [Serializable()]
    public class RulePattern
    {
        public int Number=0;
        public RuleSearchScope SearchScope;
        /// <summary>
        /// Rules default to regex matching when no test type is given.
        /// </summary>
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
