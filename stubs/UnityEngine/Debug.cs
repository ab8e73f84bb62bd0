// A plain stand-in for the engine's console log, which is not rebuilt here: each call writes to
// standard error.
using System;

namespace UnityEngine
{
    /// <summary>
    /// The two log calls that the pool makes.
    /// </summary>
    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }
}
