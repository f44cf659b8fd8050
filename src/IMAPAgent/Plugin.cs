using System;
using System.IO;
using System.Diagnostics;
using LumiSoft.Net;
using LumiSoft.Net.Mime;

namespace IMAPAgent
{
    /// <summary>
    /// Runs external helper programs over redirected standard streams and turns their text answers
    /// into rule results or a password.
    /// </summary>
    public class Plugin
    {
        public Plugin()
        {
        }

        /// <summary>
        /// Returns 0 for no match or any failure, 1 for a match (the helper may rewrite oPat.Action
        /// and oPat.MoveTo), 2 to stop further processing.
        /// </summary>
        public static int CustomRule(string sPluginPath, User oUserInfo, RulePattern oPat, LumiSoft.Net.Mime.MimeParser oParser)
        {
            ProcessStartInfo procStartInfo = new ProcessStartInfo(sPluginPath);
            Process proc = new Process();
            StreamWriter sw;
            StreamReader sr;
            StreamReader err;
            string sCurString;

            // Redirecting streams requires UseShellExecute to be false; CreateNoWindow keeps a
            // console from appearing for each call.
            procStartInfo.UseShellExecute = false;
            procStartInfo.RedirectStandardInput = true;
            procStartInfo.RedirectStandardOutput = true;
            procStartInfo.RedirectStandardError = true;
            procStartInfo.CreateNoWindow = true;
            proc.StartInfo = procStartInfo;

            try
            {
                proc.Start();
            }
            catch (Exception ex)
            {
                // After a failed Start there may be no process, so Kill and Close can throw; those
                // errors are swallowed so the start failure is the one logged.
                try
                {
                    proc.Kill();
                    proc.Close();
                }
                catch (Exception)
                { }

                LogThis.Log.LogThis(LogThis.elogprofile.primary, "CustomRule: Exception in plugin: " + ex.Message, LogThis.eloglevel.error);
                return 0;
            }

            // The streams are only available after Start succeeds, so they are taken here and not
            // earlier.
            sw = proc.StandardInput;
            sr = proc.StandardOutput;
            err = proc.StandardError;
            // AutoFlush makes each line reach the helper at once instead of waiting in the
            // writer's buffer.
            sw.AutoFlush = true;

            // Pass user information
            sw.Write(oUserInfo.Logon + ":" + oUserInfo.MailServerID + ":" + oUserInfo.Extra + Environment.NewLine);

            // Pass pattern information
            sw.Write(oPat.SourceFolder + ":" + oPat.TestType + ":" + oPat.Action.ToString() + ":" + oPat.SearchScope + ":" + oPat.MoveTo + Environment.NewLine);

            // A body that cannot be decoded is sent as empty text so the rule still runs on the
            // other scopes.
            string sMimeBody;
            try
            {
                sMimeBody = oParser.BodyText;
            }
            catch (Exception)
            {
                sMimeBody = "";
            }

            // Pass pattern source data
            switch (oPat.SearchScope)
            {
                // Only the selected scope's text is sent, with no trailing newline; the helper
                // reads until standard input closes.
                case RuleSearchScope.from:
                    sw.Write(oParser.From);
                    break;
                case RuleSearchScope.subject:
                    sw.Write(oParser.Subject);
                    break;
                case RuleSearchScope.header:
                    sw.Write(oParser.Headers);
                    break;
                case RuleSearchScope.body:
                    sw.Write(sMimeBody);
                    break;
                case RuleSearchScope.message:
                    sw.Write(oParser.Headers + sMimeBody);
                    break;
            }
            // Closing standard input is the end-of-data signal; without it a helper reading to the
            // end would wait and hit the timeout.
            sw.Close();

            // wait for plug-in to process, 20 seconds then kill it
            proc.WaitForExit(20000);
            // On timeout the helper is killed and the result is "no match", so a hung helper
            // cannot stall the agent.
            if (!proc.HasExited)
            {
                proc.Kill();
                proc.Close();
                return 0;
            }

            // read response from plugin.
            sCurString = sr.ReadLine();
            // An empty output stream makes ReadLine return null, which is taken as no match.
            switch ((sCurString ?? "").ToUpper())
            {
                case "0":       // Plugin returned result OK not match
                    proc.Close();
                    return 0;
                case "1":       // Plugin returned result OK match
                    // A match is followed by a second line of colon-separated fields: action, then
                    // a sub-action and target folder, as in "move:copy:Archive"; a missing line
                    // counts as empty.
                    sCurString = sr.ReadLine() ?? "";
                    String[] sTemp = sCurString.Split(new char[] { ':' });

                    string sActionType;
                    sActionType = sTemp[0].ToLower();
                    // An unrecognised first field leaves the pattern's existing action unchanged.
                    if (sActionType == RuleAction.move.ToString())
                        oPat.Action = RuleAction.move;
                    if (sActionType == RuleAction.copy.ToString())
                        oPat.Action = RuleAction.copy;
                    if (sActionType == RuleAction.delete.ToString())
                        oPat.Action = RuleAction.delete;
                    // For move or copy the second field decides the final action, falling back to
                    // move, and the third field becomes the target folder; with fewer than three
                    // fields the action and folder are left as they are.
                    if ((oPat.Action == RuleAction.move || oPat.Action == RuleAction.copy) && sTemp.Length > 2)
                    {
                        switch (sTemp[1])
                        {
                            case "move":
                                oPat.Action = RuleAction.move;
                                break;
                            case "copy":
                                oPat.Action = RuleAction.copy;
                                break;
                            case "delete":
                                oPat.Action = RuleAction.delete;
                                break;
                            default:
                                oPat.Action = RuleAction.move;
                                break;
                        }

                        oPat.MoveTo = sTemp[2];
                    }
                    proc.Close();
                    return 1;
                case "2":       // Plugin returned result OK do not process further
                    proc.Close();
                    return 2;
                case "ERROR":   // Plugin sent error
                    // get error info from plugin
                    sCurString = err.ReadToEnd();
                    LogThis.Log.LogThis(LogThis.elogprofile.primary, "CustomRule: STDERR: " + sCurString, LogThis.eloglevel.error);
                    proc.Close();
                    return 0;
                default:        // shouldn't get here, but just in case
                    proc.Close();
                    return 0;
            }
        }

        /// <summary>
        /// Sends "logon:server:extra" to the helper and takes its standard output, less the line
        /// ending after it, as the password; returns false on start failure, timeout or empty
        /// output.
        /// </summary>
        public static bool PasswordLookup(string sPluginPath, string sLogon, string sMailServer, string sExtra, ref string sPassword)
        {
            ProcessStartInfo procStartInfo = new ProcessStartInfo(sPluginPath);
            Process proc = new Process();
            StreamWriter sw;
            StreamReader sr;
            StreamReader err;
            string sCurString;

            procStartInfo.UseShellExecute = false;
            procStartInfo.RedirectStandardInput = true;
            procStartInfo.RedirectStandardOutput = true;
            procStartInfo.RedirectStandardError = true;
            procStartInfo.CreateNoWindow = true;
            proc.StartInfo = procStartInfo;

            try
            {
                proc.Start();
            }
            catch (Exception ex)
            {
                try
                {
                    proc.Kill();
                    proc.Close();
                }
                catch (Exception)
                { }

                LogThis.Log.LogThis(LogThis.elogprofile.primary, "PasswordLookup: Exception in plugin: " + ex.Message, LogThis.eloglevel.error);
                return false;
            }

            sw = proc.StandardInput;
            sr = proc.StandardOutput;
            err = proc.StandardError;
            sw.AutoFlush = true;

            sw.Write(sLogon + ":" + sMailServer + ":" + sExtra + Environment.NewLine);
            sw.Close();

            // wait for plug-in to process, 10 seconds then kill it
            proc.WaitForExit(10000);
            // A helper still running after 10 seconds is killed and the lookup fails.
            if (!proc.HasExited)
            {
                proc.Kill();
                proc.Close();
                return false;
            }

            // The whole output, less the line ending the helper writes after it, becomes the
            // password.
            sPassword = sr.ReadToEnd().TrimEnd('\r', '\n');
            if (sPassword == "")
            {
                sCurString = err.ReadToEnd();
                LogThis.Log.LogThis(LogThis.elogprofile.primary, "PasswordLookup: STDERR: " + sCurString, LogThis.eloglevel.error);
                proc.Close();
                return false;
            }
            proc.Close();
            return true;
        }
    }
}
