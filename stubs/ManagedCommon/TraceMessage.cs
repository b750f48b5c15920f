// Replacement of the common library's TraceMessage (namespace ManagedCommon), with only the
// members that src/IUSWrapperUnit.cs calls. Each message is one line on standard error.
using System;

namespace ManagedCommon.Utils.Tracing
{
    public class TraceMessage
    {
        public static void Info(string message)
        {
            Console.Error.WriteLine("INFO: " + message);
        }

        public static void Error(string message)
        {
            Console.Error.WriteLine("ERROR: " + message);
        }
    }
}
