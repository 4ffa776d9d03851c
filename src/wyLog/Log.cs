/*
 * Appends timestamped lines to a log file in a given directory. The file name is chosen from the
 * rotation period at the moment of each call: yyyyMMdd for daily, yyyy-Www for weekly, yyyyMM for
 * monthly and yyyy for yearly. The line is formatted outside the lock. Creating the directory and
 * appending in UTF-8 happen under a static lock that all instances share, so writes made through
 * any instance in this process do not overlap.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace wyLog
{
    public class Log
    {
        //日志文件所在目录
        private String mLogDir;
        //日志文件的分割周期
        private LogType mLogType;
        //多个线程写日志时使用的锁
        private static Object mLock = new Object();

        //构造函数，需要给出日志目录和分割周期
        public Log(String logDir, LogType logType)
        {
            mLogDir = logDir;
            mLogType = logType;
        }

        //写一条日志到当前周期的日志文件
        public void WriteLog(MsgType msgType, String msg)
        {
            DateTime now = DateTime.Now;
            String fileName;
            switch (mLogType)
            {
                case LogType.Weekly:
                    {
                        // Weeks start on Monday, and week 1 is the first week with at least four
                        // days in the year. D2 pads the number to two digits, so week 5 gives
                        // "-W05".
                        Int32 week = CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(now, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
                        fileName = now.ToString("yyyy") + "-W" + week.ToString("D2");
                        break;
                    }
                case LogType.Monthly:
                    {
                        fileName = now.ToString("yyyyMM");
                        break;
                    }
                case LogType.Annually:
                    {
                        fileName = now.ToString("yyyy");
                        break;
                    }
                // Any LogType value not listed above falls back to daily files.
                case LogType.Daily:
                default:
                    {
                        fileName = now.ToString("yyyyMMdd");
                        break;
                    }
            }
            String line = now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + msgType.ToString() + "] " + msg + Environment.NewLine;
            lock (mLock)
            {
                // This runs on every write, so a log directory deleted while the program runs is
                // recreated.
                Directory.CreateDirectory(mLogDir);
                File.AppendAllText(Path.Combine(mLogDir, fileName + ".log"), line, Encoding.UTF8);
            }
        }
    }
}
