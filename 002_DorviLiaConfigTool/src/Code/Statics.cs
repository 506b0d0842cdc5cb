/*
 * Holds the constant version and revision strings for the tool.
 */
using System;

namespace DorviLia.ConfigTool.Code
{
    public static class Statics
    {
        public const string Version = "4747.47.47.47";
        public const string Revision = "%BUILD_REV%";
    }
}
