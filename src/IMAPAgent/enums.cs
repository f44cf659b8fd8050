/*
 * Declares the action, search-scope and test-type choices for rules, each valued from zero in
 * declaration order.
 */
namespace IMAPAgent
{
    // RuleAction
    public enum RuleAction
    {
        move,
        copy,
        delete
    }

    // RuleSearchScope
    public enum RuleSearchScope
    {
        header,
        subject,
        from,
        body,
        message,
        unspecified
    }

    // RuleTestType
    public enum RuleTestType
    {
        regex
    }

}
