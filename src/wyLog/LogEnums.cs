/*
 * Enumerations for the log: how often the log file is split, and the kind of each message written.
 */
namespace wyLog
{
    //定义日志文件的分割周期
    public enum LogType : int
    {
        Daily = 0,
        Weekly,
        Monthly,
        Annually,
    }
    //定义日志消息的类型
    public enum MsgType : int
    {
        Unknown = 0,
        Information,
        Warning,
        Error,
        Success,
    }
}
