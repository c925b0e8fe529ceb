namespace AiMap.Common
{
    /// <summary>
    /// Argument names. Program lower-cases argument keys, so the names are lower-case except
    /// those compared with upper-cased text or matched on the raw first argument.
    /// </summary>
    public static class Vars
    {
        public const string VARS_PREFIX = "VARS_";
        public const string KILL_ARG = "KILL";
        public const string KILL_ARG_SHORT = "kill";
        public const string KILL_ALL_ARG = "KILLALL";
        public const string KILL_ALL_ARG_SHORT = "killall";
        public const string TEST_ARG = "TEST";
        public const string TEST_ARG_LOWER = "test";
        public const string VERSION_ARG = "version";
        public const string MAP_NAME_ARG = "map";
        public const string MAP_CSV_ARG = "csv";
        public const string DATA_INDEX_ARG = "index";
        public const string ROW_START_ARG = "start";
        public const string ROW_END_ARG = "end";
        public const string TEST_LOGS_DIR_ARG = "logs";
        public const string TURN_ON_SELENIUM_SERVER_ARG = "selenium";
        public const string MAP_SERVER_ARG = "server";
        public const string MAP_SERVER_ARG_2 = "mapserver";
        public const string TEST_SERVER_ARG = "testserver";
    }
}
