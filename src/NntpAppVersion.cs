/*
 * Holds the application version as a string constant, readable without creating an instance.
 */
using System;

namespace NntpApp
{
    // -----------------------------------------------------------------
    // NntpAppVersion
    // -----------------------------------------------------------------
    public class NntpAppVersion
    {
        public const string Version = "5.62";
    }
}
