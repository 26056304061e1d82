namespace Priridex.Logging
{
    /// <summary>
    /// Larger values are more verbose. The negative values sit outside that scale.
    /// </summary>
    public enum LoggingLevel
    {
        LOG_NONE = -2,      // this level will never be output

        LOG_ALWAYS = -1,    // this level will always be output

        LOG_ERROR = 0,      // only show errors
        LOG_IMPORTANT = 1,  // also show important messages
        LOG_WARNING = 2,    // also show warnings
        LOG_INFO = 3,       // show info as well
        LOG_DEBUG = 4       // needed for development
    }
}
