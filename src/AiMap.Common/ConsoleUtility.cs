using System.Runtime.CompilerServices;

namespace AiMap.Common
{
    /// <summary>
    /// Console output of the libraries.
    /// </summary>
    public static class ConsoleUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteLine(object value)
        {
            System.Console.WriteLine(value);
        }
    }
}
