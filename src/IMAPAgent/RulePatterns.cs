/*
 * Typed list of RulePattern built on CollectionBase; Add appends in call order and the integer
 * indexer casts stored items back.
 */
using System;
using System.Collections;

namespace IMAPAgent
{
    public class RulePatterns : CollectionBase
    {
        public bool bRun = true;

        public virtual void Add(RulePattern NewRulePattern)
        {
            List.Add(NewRulePattern);
        }

        public virtual RulePattern this[int Index]
        {
            get
            {
                return (RulePattern)List[Index];
            }
        }
    }
}
