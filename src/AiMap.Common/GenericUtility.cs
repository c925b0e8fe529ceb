using System.Collections.Generic;

namespace AiMap.Common
{
    /// <summary>
    /// State shared between the console and the map executor.
    /// </summary>
    public static class GenericUtility
    {
        /// <summary>
        /// Root namespaces of the packages listed in aimapslibs.txt, in which a map's short class
        /// names are looked up.
        /// </summary>
        public static List<string> PackageDynamicNamespaces { get; } = new List<string>();
    }
}
