/*
 * Branching element exposing a sequence of ports toward descendants and one port toward its
 * parent.
 */
using System.Collections.Generic;

namespace Misaro.Plot
{
    public interface IMultiBranch
    {
        IEnumerable<ConnectionPort> GetPortsToDescendants ();
        ConnectionPort GetPortToParent ();
    }
}
