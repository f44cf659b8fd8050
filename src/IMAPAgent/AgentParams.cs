namespace IMAPAgent
{
    public class AgentParams
    {
        /// <summary>
        /// False for the scopes that need the whole message (body and message), true for the others.
        /// </summary>
        public static bool isSearchScopeHeaderOnly(RuleSearchScope SearchScope)
        {
            return SearchScope != RuleSearchScope.body && SearchScope != RuleSearchScope.message;
        }
    }
}
