using System;
using System.Diagnostics;
using System.Threading;

namespace MelviRix.Log
{
    /// <summary>
    /// 로그 한 건의 정보
    /// </summary>
    public class Log
    {
        /// <summary>
        /// 메세지
        /// </summary>
        private String message;

        /// <summary>
        /// 로그를 남긴 시간
        /// </summary>
        private string logTime;

        /// <summary>
        /// 로그를 남긴 일자
        /// </summary>
        private string logDate;

        /// <summary>
        /// 로그 타입
        ///      Error = 0,
        ///      Information = 1,
        ///      FailureAudit = 2,
        ///      SuccessAudit = 3,
        ///      Warning = 4,
        /// </summary>
        private string type;
        /// <summary>
        /// 소스 화일이름
        /// </summary>
        private string fileName;

        /// <summary>
        /// 로그를 발생시킨 곳의 화일의 라인번호
        /// </summary>
        private int lineNo;

        /// <summary>
        /// 로그 기록 쓰레드번호
        /// </summary>
        private int threadId;

        public string LogDate
        {
            get { return logDate;  }
        }

        public Log(EventLogEntryType logType, string message)
        {
            this.message = message;

            // Date and time come from one reading of the clock.
            DateTime now = DateTime.Now;
            this.logDate = now.ToString("yyyy-MM-dd");
            this.logTime = now.ToString("HH:mm:ss.fff");

            // Defaults to "I" so any value outside the five enum members still yields a letter.
            type = "I";

            switch (logType)
            {
                case EventLogEntryType.Error:
                    type = "E";
                    break;

                case EventLogEntryType.Information:
                    type = "I";
                    break;

                case EventLogEntryType.FailureAudit:
                    type = "F";
                    break;

                case EventLogEntryType.SuccessAudit:
                    type = "S";
                    break;

                case EventLogEntryType.Warning:
                    type = "W";
                    break;
            }

            fileName = "";
            lineNo = 0;

            threadId = Thread.CurrentThread.ManagedThreadId;

            // Only errors capture a call site; the call is dropped entirely outside DEBUG builds,
            // leaving fileName empty and lineNo zero.
            if (type == "E") GetCodeLineAndFileName(ref fileName, ref lineNo);
        }

        public string GetMessage()
        {
            // Thread ids are padded to two digits, e.g. thread 7 prints as "[07]"; a tab separates
            // each field.
            string msg = string.Format("{0} {1}\t[{2}]\t{3}\t{4}",
                logDate,
                logTime,
                threadId.ToString("D2"),
                type,
                message);

            if (type == "E")
            {
                // Empty when the call site was skipped in a release build or the frame had no
                // symbol info.
                if (!string.IsNullOrEmpty(fileName))
                {
                    msg += string.Format(" => File: {0}, line: {1}", fileName, lineNo);
                }
            }

            return msg;
        }

        /// <summary>
        /// Reads the first frame from 2 on (above this method and the constructor) whose method
        /// is not LogWriter's own, so calls through WriteToLog, WriteToLog(Exception) or
        /// WriteDebugLog report their caller, and so does a Log made directly.
        /// </summary>
        [Conditional("DEBUG")]
        private void GetCodeLineAndFileName(ref String fileName, ref int lineNo)
        {
            // 라인번호, 화일이름 불러오기
            StackTrace st = new StackTrace(true);
            StackFrame sf = st.GetFrame(2);
            for (int i = 3; sf.GetMethod().DeclaringType == typeof(LogWriter); i++) sf = st.GetFrame(i);
            
            // GetFileName returns null when no debug symbols are available; GetMessage then leaves
            // the call site off.
            fileName = sf.GetFileName();
            lineNo = sf.GetFileLineNumber();
        }
    }

}
