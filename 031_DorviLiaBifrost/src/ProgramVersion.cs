/*
 * Holds the single static version record used for startup and logger setup.
 */
using DorviLia.Core.Library.Log;
using System;

namespace DorviLia.Bifrost
{
    public static class ProgramVersion
    {
        public static StaticVersionInfo Version = new StaticVersionInfo("DataSyncer", "40.40.832", "9261f9ec5", "GA");
    }
}
