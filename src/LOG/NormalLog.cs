/*
 * Appends timestamped log lines to a per-day text file in a LOG folder under the application's
 * base directory. Each public static method builds a NormalTextLog entry with the current time and
 * a type of Normal or Error, then Save writes it as one line. When no function name is given, each
 * method looks one frame up the call stack to name its caller. The Error overloads for exceptions
 * put the message and stack trace into the entry text, and the SmtpException overload adds the
 * SMTP status code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Mail;

using System.Reflection;

namespace FenviVo.LOG
{
    public class LogBase
    {
        /// <summary>
        /// Millisecond timestamp at the start of each line: year, month, day, hour, minute, second
        /// and millisecond, joined by dots.
        /// </summary>
        protected const String TimeFormat = "yyyy.MM.dd.HH.mm.ss.fff";
        protected const String EventFile = "EventLog.db";
    }

    public class NormalTextLog : LogBase
    {
        protected String LogType;
        protected DateTime LogTime;
        protected String LogData;
        protected String LogFunction;
        protected String LogUserName;

        /// <summary>
        /// Protected, so entries are created only by the static methods below; UserName defaults to
        /// (System) for entries with no user.
        /// </summary>
        protected NormalTextLog(String EventType, DateTime EventTime, String EventData, String FuncName, String UserName = "(System)")
        {
            LogType = EventType;
            LogTime = EventTime;
            LogData = EventData;
            LogFunction = FuncName;
            LogUserName = UserName;
        }
        /// <summary>
        /// The file name comes from the entry's own date, so each entry lands in the file for the
        /// day it was logged; each line holds the timestamp, [type], [function], the user name, a
        /// full-width colon and the data.
        /// </summary>
        protected void Save()
        {
            // The folder is created on first use; AppendAllLines creates the day's file if it does
            // not exist.
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/LOG"))
            {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/LOG");
            }

            //存檔
            File.AppendAllLines(AppDomain.CurrentDomain.BaseDirectory + "/LOG" + "/LOG" + LogTime.ToString("yyyyMMdd") + ".LOG",
                new String[1] { LogTime.ToString(LogBase.TimeFormat) + "[" + LogType + "]" + "[" + LogFunction + "]" + LogUserName + "：" + LogData });
        }

        public static void Normal(String Data, String FuncName = null, String UserName = "(System)")
        {
            if (String.IsNullOrEmpty(FuncName))
            {
                //未指定由何種函數產生此記錄時，利用取得呼叫隊疊的方式取得呼叫的函數名稱
                StackFrame CallStack = new StackTrace().GetFrame(1);
                // Frame 0 is this method itself, so frame 1 is the method that called the logger.
                MethodBase callingMethodInfo = CallStack.GetMethod();
                // Methods without a declaring type give only their name; others give the full type
                // name, a dot and the method name, e.g. Namespace.Class.Method.
                FuncName = callingMethodInfo.DeclaringType == null ? callingMethodInfo.Name : callingMethodInfo.DeclaringType.FullName + "." + callingMethodInfo.Name;
            }

            (new NormalTextLog("Normal",
                            DateTime.Now,
                            Data,
                            FuncName,
                            UserName)).Save();
        }

        public static void ErrorOccur(String Data, String FuncName = null, String UserName = "(System)")
        {
            if (String.IsNullOrEmpty(FuncName))
            {
                //未指定由何種函數產生此記錄時，利用取得呼叫隊疊的方式取得呼叫的函數名稱
                StackFrame CallStack = new StackTrace().GetFrame(1);
                MethodBase callingMethodInfo = CallStack.GetMethod();
                FuncName = callingMethodInfo.DeclaringType == null ? callingMethodInfo.Name : callingMethodInfo.DeclaringType.FullName + "." + callingMethodInfo.Name;
            }

            (new NormalTextLog("Error",
                            DateTime.Now,
                            Data,
                            FuncName,
                            UserName)).Save();
        }

        /// <summary>
        /// PrefixNoteText is HTML-decoded before being placed ahead of the message, e.g.
        /// &amp;lt;b&amp;gt; becomes &lt;b&gt;; an empty prefix adds nothing.
        /// </summary>
        public static void ErrorOccur(ref Exception ex, String FuncName = null, String PrefixNoteText="", String UserName = "(System)")
        {
            if (String.IsNullOrEmpty(FuncName))
            {
                //未指定由何種函數產生此記錄時，利用取得呼叫隊疊的方式取得呼叫的函數名稱
                StackFrame CallStack = new StackTrace().GetFrame(1);
                MethodBase callingMethodInfo = CallStack.GetMethod();
                FuncName = callingMethodInfo.DeclaringType == null ? callingMethodInfo.Name : callingMethodInfo.DeclaringType.FullName + "." + callingMethodInfo.Name;
            }
            (new NormalTextLog("Error",
                            DateTime.Now,
                            (String.IsNullOrEmpty(PrefixNoteText) ? "" : System.Net.WebUtility.HtmlDecode(PrefixNoteText)) + ex.Message + "[StackTrace]" + ex.StackTrace,
                            FuncName,
                            UserName)).Save();
        }

        /// <summary>
        /// Logs a FormatException's message and stack trace as an Error entry.
        /// </summary>
        public static void ErrorOccur(ref FormatException fex, String FunctionName=null, String UserName = "(System)")
        { 
            if (String.IsNullOrEmpty(FunctionName))
            {
                //未指定由何種函數產生此記錄時，利用取得呼叫隊疊的方式取得呼叫的函數名稱
                StackFrame CallStack = new StackTrace().GetFrame(1);
                MethodBase callingMethodInfo = CallStack.GetMethod();
                FunctionName = callingMethodInfo.DeclaringType == null ? callingMethodInfo.Name : callingMethodInfo.DeclaringType.FullName + "." + callingMethodInfo.Name;
            }
            (new NormalTextLog("Error",
                            DateTime.Now,
                            fex.Message + "[StackTrace]" + fex.StackTrace,
                            FunctionName,
                            UserName)).Save();
        }

        /// <summary>
        /// The entry text holds the SmtpStatusCode name, the message and the stack trace, with
        /// Chinese labels between them.
        /// </summary>
        public static void ErrorOccur(ref SmtpException se, String FunctionName = null, String UserName = "(System)")
        {
            if (String.IsNullOrEmpty(FunctionName))
            {
                //未指定由何種函數產生此記錄時，利用取得呼叫隊疊的方式取得呼叫的函數名稱
                StackFrame CallStack = new StackTrace().GetFrame(1);
                MethodBase callingMethodInfo = CallStack.GetMethod();
                FunctionName = callingMethodInfo.DeclaringType == null ? callingMethodInfo.Name : callingMethodInfo.DeclaringType.FullName + "." + callingMethodInfo.Name;
            }
            (new NormalTextLog("Error",
                            DateTime.Now,
                            "狀態碼：" + se.StatusCode.ToString() + ",訊息：" + se.Message + ",例外狀況時呼叫堆疊：" + se.StackTrace,
                            FunctionName,
                            UserName)).Save();
        }
    }
}
