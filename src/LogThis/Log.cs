using System;
using System.Collections;

namespace LogThis
{
    /// <summary>
    /// The settings of one logging profile: lines above LogLevel are left out.
    /// </summary>
    public class LogProfile
    {
        public eloglevel LogLevel = eloglevel.info;
    }

    /// <summary>
    /// Writes log lines to standard output, each prefixed with the date and time and the level
    /// (the elogprefix.dt_loglevel form).
    /// </summary>
    public class Log
    {
        private static Hashtable m_Profiles = new Hashtable();

        /// <summary>
        /// The profile's settings, made at info level on first use.
        /// </summary>
        public static LogProfile GetProfile(elogprofile profile)
        {
            if (m_Profiles[profile] == null)
            {
                m_Profiles[profile] = new LogProfile();
            }
            return (LogProfile)m_Profiles[profile];
        }

        /// <summary>
        /// Writes the line when its level is at or under the profile's LogLevel.
        /// </summary>
        public static void LogThis(elogprofile profile, string message, eloglevel level)
        {
            if (level <= GetProfile(profile).LogLevel)
            {
                Write(level.ToString(), message);
            }
        }

        /// <summary>
        /// Writes the line through the primary profile.
        /// </summary>
        public static void LogThis(string message, eloglevel level)
        {
            LogThis(elogprofile.primary, message, level);
        }

        /// <summary>
        /// Writes a line that marks a section, always; Level_1 is set apart the most.
        /// </summary>
        public static void LogHeader(elogprofile profile, string message, elogheaderlevel level)
        {
            string sMark = new string('=', 3 - (int)level);
            Write(level.ToString(), sMark + " " + message + " " + sMark);
        }

        /// <summary>
        /// Writes one line with the date and time and the level before it.
        /// </summary>
        private static void Write(string sLevel, string message)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + sLevel + ": " + message);
        }
    }
}
