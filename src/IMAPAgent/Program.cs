/*
 * Runs the agent once over the site file named by the first argument, at the log level named by an
 * optional second one. The site file gives the servers, defaults and user list. Each listed user
 * then gets rules and aging settings from their own file or the site file, a server, and perhaps a
 * password from the helper. The rules then run before the aging.
 */
using System;
using LogThis;

namespace IMAPAgent
{
    /// <summary>
    /// The start: IMAPAgent &lt;site file&gt; [error|warn|info|verbose]. Sweeps each user of the site
    /// file with that user's rules, then ages that user's folders.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // Enum.Parse throws on a name that is not an eloglevel member, so nothing else runs.
            if (args.Length > 1)
                Log.GetProfile(elogprofile.primary).LogLevel = (eloglevel)Enum.Parse(typeof(eloglevel), args[1]);

            RuleData oSite = new RuleData();
            oSite.IsSiteInfo = true;
            oSite.LoadRules(args[0], "");

            foreach (User oUser in oSite.UserList)
            {
                string sFilePath = oUser.bUseFile ? oUser.FilePath : args[0];
                RuleData oUserData = new RuleData();
                oUserData.LoadRules(sFilePath, oUser.Name);
                oUserData.LoadAging(sFilePath, oUser.Name);

                // A lookup that yields null falls back to the site's default server.
                IMAPServer oServer = (IMAPServer)oSite.m_Servers[oUser.MailServerID];
                if (oServer == null)
                    oServer = oSite.m_DefaultServer;

                // The helper is asked only when the user has no password and the defaults name
                // one; it fills oUser.pwd by reference.
                if (string.IsNullOrEmpty(oUser.pwd) && !string.IsNullOrEmpty(oSite.m_UserDefaults.PwdPlugin))
                    Plugin.PasswordLookup(oSite.m_UserDefaults.PwdPlugin, oUser.Logon, oUser.MailServerID, oUser.Extra, ref oUser.pwd);

                RunRules oRules = new RunRules();
                oRules.m_Dict = oUserData.m_MoveDict;
                oRules.m_Server = oServer;
                oRules.m_User = oUser;
                oRules.ManageFolders();

                RunAging oAging = new RunAging();
                oAging.m_AgingDict = oUserData.m_AgingDict;
                oAging.m_Server = oServer;
                oAging.m_User = oUser;
                oAging.ManageFolders();
            }
        }
    }
}
