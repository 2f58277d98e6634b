/*
 * Holds a named rule with a match type and a list of element groups, each a set of strings.
 */
namespace Misaro.Core
{
    public class MatchRule
    {
        public string Name { get; set; }

        public ElementMatchType MatchType { get; set; }

        public System.Collections.Generic.IList<System.Collections.Generic.HashSet<string>> ElementGroups { get; set; }


    }

}
