/*
 * Flag enum whose members each take one distinct bit, from 1 through 128, so they combine freely
 * with bitwise OR.
 */
using System;

namespace Misaro.Data
{
    [Flags]
    public enum SystemControlOptions
    {
        SystemRc = 1,
        Software = 2,
        ScopeControlSystem = 4,
        ScopeGlobal = 8,
        ScopeCycle = 16,
        DependencyController = 32,
        IsUnique = 64,
        HasIpAddress = 128,
    }
}
