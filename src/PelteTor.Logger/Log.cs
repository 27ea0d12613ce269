/*
 * Writes each message as one console line with a local timestamp to the millisecond, the level and
 * the text. The lock keeps lines from concurrent threads whole.
 */
namespace PelteTor.Logger
{
    /// <summary>
    /// 日志：每次调用一行，时间、级别和内容，输出到标准输出。
    /// </summary>
    public static class Log
    {
        static readonly object _lock = new object();

        public static void Info(string msg)
        {
            Write("INFO", msg);
        }

        public static void Debug(string msg)
        {
            Write("DEBUG", msg);
        }

        public static void Error(string msg)
        {
            Write("ERROR", msg);
        }

        public static void Error(Exception ex)
        {
            // ex.ToString includes the exception type, message and stack trace.
            Write("ERROR", ex.ToString());
        }

        static void Write(string level, string msg)
        {
            lock (_lock)
            {
                Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + msg);
            }
        }
    }
}
