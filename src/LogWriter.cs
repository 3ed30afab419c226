using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace MelviRix.Log
{
    public delegate void LogAppendedHandler(Log appendedLog);

    /// <summary>
    /// Type     Description
    //  information An information entry indicates that an application has successfully completed an operation.For example, when a network driver loads successfully, it may record an information event.
    //  warning A warning event indicates a problem that is not immediately significant, such as a disk space warning.
    //  error An error event indicates a significant problem the user should know about; usually a loss of functionality or data. For example, if a service fails to load during startup, it might record an error event.
    //  successaudit A success audit event records an audited security access attempt that succeeds; for example, a user's successful attempt to log on to the system is recorded as a success audit event.
    //  failureaudit A failure audit event records an audited security access attempt that fails; for example, if a user tries to access a network drive and fails, the attempt is recorded as a failure audit event.
    /// </summary>
    public enum EventLogEntryType
    {
        Error = 0,
        Information = 1,
        FailureAudit = 2,
        SuccessAudit = 3,
        Warning = 4,
    }

    /// <summary>
    /// Singleton pattern
    /// </summary>
    public class LogWriter
    {
        #region publics
        /// <summary>
        /// Invoked inside the queue lock on the writing thread, so a slow handler blocks every
        /// other writer, and a handler that waits on the flush task can deadlock.
        /// </summary>
        public static LogAppendedHandler LogAppendedEvent = null;

        #endregion publics


        #region Initialize

        private LogWriter()
        {
        }

        ~LogWriter()
        {
        }

        /// <summary>
        /// Waits at most two seconds; entries still queued after that are not written.
        /// </summary>
        public void FinalizeLog()
        {
            ctsFlush.Cancel();
            taskFlush.Wait(2000);
        }

        #endregion


        #region private list

        private static LogWriter instance;
        private static readonly object instanceLock = new object();
        private static Queue<Log> logQueue;

        #endregion


        #region Static variables
        public static LogWriter Instance
        {
            get
            {
                // Locked, so threads racing on first access build one instance and one queue.
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new LogWriter();
                        logQueue = new Queue<Log>();

                        // GetEntryAssembly is null when the entry point is unmanaged, so this line
                        // throws in that case.
                        string progName = Assembly.GetEntryAssembly().GetName().Name;
                        Version progVersion = Assembly.GetEntryAssembly().GetName().Version;
                        // Queued before the flush task exists; it is written on the first flush.
                        instance.WriteToLog(EventLogEntryType.Information, string.Format("Log created for Application:{0}, Version:{1}", progName, progVersion));

                        // logDir 경로 생성
                        try
                        {
                            if (!Directory.Exists(logDir))
                            {
                                Directory.CreateDirectory(logDir);
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }

                        // 로그 쓰기 쓰레드 시작
                        ctsFlush = new CancellationTokenSource();
                        forceFlushEvent = new ManualResetEvent(false);
                        // The folder is created above, before the task's first pass can write, and
                        // SetPath must be called before first access for logDir to apply there.
                        taskFlush = Task.Factory.StartNew(() => instance.FlushLog(ctsFlush.Token));
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// 로그 파일의 경로와 파일이름 지정
        /// </summary>
        /// <param name="path">"c:\\temp\\"</param>
        /// <param name="fileName">"Log.Text"</param>
        public static void SetPath(string path, string fileName)
        {
            logDir = path;
            logFile = fileName;
        }

        public static void SetSoftwareName(string name)
        {
            softwareName = name;
        }

        /// <summary>
        /// 로그파일 쓰기 간격을 정함 (이 간격 보다 경과 되면 강제 쓰기), 초단위
        /// </summary>
        /// <param name="second"></param>
        public static void SetFlushPeriod(int second)
        {
            maxLogAge = second;
        }
        #endregion

        /// <summary>
        /// 로그 모드 지정
        /// 기본모드는 debugMode 가 false
        /// debugMode 가 false 이면 Debug 레벨의 로그는 기록되지 않음
        /// </summary>
        /// <param name="debugModeOn">true : debug모드 활성화, Debug 로그 기록
        ///                           false : release모드, Debug 로그 기록 안 함</param>
        public static void SetMode(bool debugModeOn = false)
        {
            debugMode = debugModeOn;
        }

        #region Log Writing Methods

        public void WriteToLog(EventLogEntryType logType, string message)
        {
            lock (logQueue)
            {
                Log l = new Log(logType, message);
                logQueue.Enqueue(l);

                if (LogAppendedEvent != null)
                {
                    LogAppendedEvent(l);
                }
            }
        }

        public void WriteDebugLog(EventLogEntryType logType, string message)
        {
            if (debugMode)
            {
                WriteToLog(logType, message);
            }
        }

        public void WriteToLog(Exception ex)
        {
            WriteToLog(EventLogEntryType.Error, ex.Message);
            WriteToLog(EventLogEntryType.Error, ex.StackTrace);
        }

        public void Flush()
        {
            forceFlushEvent.Set();
        }

        private bool DoPeriodicFlush()
        {
            // Also resets the timer, so calling this has a side effect; it sits after the count
            // check in the || chain and is skipped when the queue is full.
            if ((DateTime.Now - LastFlushed).TotalSeconds >= maxLogAge)
            {
                LastFlushed = DateTime.Now;
                return true;
            }
            return false;
        }
        
        private void FlushLog(CancellationToken token)
        {
            bool done = false;
            WaitHandle[] waitForEvents = new WaitHandle[] { token.WaitHandle, forceFlushEvent };
            do
            {
                string logPath = "";
                string strLog = "";
                lock (logQueue)
                {
                    // Zero timeout only polls the event; it is reset under the lock so a Flush
                    // call arriving after the drain still triggers the next pass.
                    if (forceFlushEvent.WaitOne(0))
                    {
                        MakeWriteLogString(out logPath, out strLog);
                        forceFlushEvent.Reset();
                    }
                    else if (logQueue.Count >= queueSize || DoPeriodicFlush() || token.IsCancellationRequested)
                    {
                        MakeWriteLogString(out logPath, out strLog);
                    }
                }

                // The file is written outside the lock so producers are not held up by disk I/O; a
                // failed write loses that batch.
                if (!string.IsNullOrEmpty(logPath) && !string.IsNullOrEmpty(strLog))
                {
                    try
                    {
                        using (FileStream fs = File.Open(logPath, FileMode.Append, FileAccess.Write))
                        {
                            using (StreamWriter sw = new StreamWriter(fs))
                            {
                                sw.WriteLine(strLog);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }

                // Wakes on cancellation or a flush request, otherwise polls every 200 ms.
                WaitHandle.WaitAny(waitForEvents, 200);
                if (token.IsCancellationRequested)
                {
                    lock (logQueue)
                    {
                        done = logQueue.Count == 0;
                    }
                }
            } while (token.IsCancellationRequested == false || !done);
        }

        private void MakeWriteLogString(out string logPath, out string logData)
        {
            logPath = "";
            logData = "";

            List<string> logs = new List<string>();

            while (logQueue.Count > 0)
            {
                Log l = logQueue.Dequeue();
                logs.Add(l.GetMessage());
                // The path comes from the first entry's date, so a batch that spans midnight goes
                // entirely into the earlier day's file.
                if (string.IsNullOrEmpty(logPath))
                {
                    logPath = logDir;
                    if (softwareName.Length > 0) logPath += softwareName + "_";
                    // With the defaults this gives e.g. tmp\2024-01-31_Log.txt, or
                    // tmp\App_2024-01-31_Log.txt when the software name is "App".
                    logPath += l.LogDate + "_" + logFile;
                }
            }

            if (logs.Count > 0)
            {
                // Joined with CRLF and followed by WriteLine, so every batch ends with a single
                // line break.
                logData = string.Join("\r\n", logs);
            }
        }

        #endregion Log Writing Methods

        #region Properties

        private static string logDir = @"tmp\";
        private static string logFile = "Log.txt";
        private static string softwareName = "";
        private static int maxLogAge = 60; // seconds
        private static int queueSize = 30; // count
        private static DateTime LastFlushed = DateTime.Now;
        private static bool debugMode = false;

        private static Task taskFlush = null;
        private static CancellationTokenSource ctsFlush = null;
        private static ManualResetEvent forceFlushEvent = null;
        #endregion Properties
    }
}
