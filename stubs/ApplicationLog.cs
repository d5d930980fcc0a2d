// Stand-in for the host application's log: writes to standard error.
using System;

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception)
        {
            Console.Error.WriteLine("ERROR " + exception.Message);
        }

        public static void WriteInfo(string message)
        {
            Console.Error.WriteLine("INFO " + message);
        }
    }
}
