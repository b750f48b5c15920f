// Replacement of the common library's QBEnvironment (namespace ManagedCommon), with only the
// members that src/IUSWrapperUnit.cs calls. Base URLs come from the process environment.
using System;

namespace ManagedCommon.QBEnvironment
{
    public class QBEnvironment
    {
        public static QBEnvironment CreateQBEnvironment()
        {
            return new QBEnvironment();
        }

        /// <summary>
        /// Returns the base URL set for a service key in the environment variable named key +
        /// "_BASE_URL" (key "IUS" reads IUS_BASE_URL), or null when it is not set.
        /// </summary>
        public string ReadBaseURLForKey(string key)
        {
            return Environment.GetEnvironmentVariable(key + "_BASE_URL");
        }
    }
}
