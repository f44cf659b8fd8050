using System;
using System.Collections;

namespace IMAPAgent
{
    /// <summary>
    /// How one folder is trimmed: by total size in bytes, message count and age in days; a zero
    /// limit is not applied.
    /// </summary>
    public class AgingPattern
    {
        public string Folder;
        public int age = 0;
        public int totalsize = 0;
        public int maxcount = 0;
        public bool bRun = true;
    }

    /// <summary>
    /// Typed list of aging patterns.
    /// </summary>
    public class AgingPatterns : CollectionBase
    {
        public virtual void Add(AgingPattern NewAgingPattern)
        {
            List.Add(NewAgingPattern);
        }

        public virtual AgingPattern this[int Index]
        {
            get
            {
                return (AgingPattern)List[Index];
            }
        }
    }
}
