/*
 * Bit flags written in binary; Unspecified is 1, not 0, so default(ConnectionType) matches no
 * member.
 */
using System;

namespace Misaro.Plot
{
    [Flags]
    public enum ConnectionType
    {
        Unspecified = 0b_0000_0001,
        ToAncestors = 0b_0000_0010,
        ToDescendants = 0b_0000_0100
    }
}
