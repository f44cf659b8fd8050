/*
 * Declares logging option sets for destination, severity, header level, line prefix, quota unit,
 * period, name order and profile.
 */
namespace LogThis
{
    // elogwhere
    public enum elogwhere
    {
        eventlog,
        /// <summary>
        /// The @ prefix lets the keyword file serve as a member name.
        /// </summary>
        @file,
        eventlog_and_file
    }

    // eloglevel
    public enum eloglevel
    {
        /// <summary>
        /// Starting at 1 gives warn=2, info=3, verbose=4, and default(eloglevel), which is 0,
        /// matches no member.
        /// </summary>
        error=1,
        warn,
        info,
        verbose
    }

    // elogheaderlevel
    public enum elogheaderlevel
    {
        Level_1,
        Level_2,
        Level_3
    }

    // elogprefix
    public enum elogprefix
    {
        none,
        dt,
        loglevel,
        dt_loglevel
    }

    // elogquotaformat
    public enum elogquotaformat
    {
        no_restriction,
        kbytes,
        rows
    }

    // elogperiod
    public enum elogperiod
    {
        none,
        day,
        week,
        month
    }

    // elognameformat
    public enum elognameformat
    {
        name_date,
        date_name
    }

    // elogprofile
    public enum elogprofile
    {
        primary=1,
        system
    }


}
