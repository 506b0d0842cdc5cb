using System;

namespace DorviLia.Core.Library.Log.ModernLog
{
    /// <summary>
    /// Default raw writer, used when AddDorviLiaLogger is given no ILogTextWriter.
    /// </summary>
    public class ConsoleLogTextWriter : ILogTextWriter
    {
        public void WriteLine(string value)
        {
            Console.WriteLine(value);
        }
    }
}
