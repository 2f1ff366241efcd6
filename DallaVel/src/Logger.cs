/*
 * Application log: one Logger instance appends timestamped entries to a text file named at startup
 * and keeps them in memory. It also posts each entry to a LoggerWindow through that window's
 * dispatcher. The level methods filter against a minimum LogLevel before calling log. log holds a
 * lock while it records the entry, appends to the file, trims the file and queues the UI update.
 * On startup only the ten most recently written files in the log directory are kept. As a
 * TextWriter, WriteLine turns each line into an info entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Security.Permissions;
using DallaVel.Views;
using System.Diagnostics;


namespace DallaVel
{
    /// <summary>
    /// One recorded line, as kept in memory and handed to the log window.
    /// </summary>
    public class LogEntry
    {
        public DateTime time { get; set;}
        public String lvl { get; set; }
        public String msg { get; set; }
    }

    class Logger : TextWriter
    {
        /// <summary>
        /// Ordered from most to least verbose. A message is written when its level is at or above
        /// logLvl, so the default Info drops debug messages but keeps error and fatal ones.
        /// </summary>
        public enum LogLevel { All, Debug, Info, Error, Fatal};
        
        private static Logger _instance;
        private static Boolean isInit = false;

        private String logFile;
        /// <summary>
        /// Under the root of the system drive, for example C:\EvdarelData\LLEAPPlugin\log.
        /// </summary>
        private String logDirectory = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), @"EvdarelData\LLEAPPlugin\log");
        private LogLevel logLvl;
        
        public const String LVL_ALL = "all";
        public const String LVL_FATAL = "fatal";
        public const String LVL_ERR = "error";
        public const String LVL_DBG = "debug";
        public const String LVL_INFO = "info";


        private List<LogEntry> logEntries;
        private object lockObject = new object();
        LoggerWindow logWin;

        /// <summary>
        /// Creates the logger on first call. Its constructor runs init, which prunes old files and
        /// picks this run's file name.
        /// </summary>
        public static Logger Instance()
        {
            if(_instance == null)
                _instance = new Logger();

            return _instance;
        }

        private Logger()
        {
            init();
        }

        private void init()
        {
            logEntries = new List<LogEntry>(0);
            isInit = true;

            logLvl = LogLevel.Info;

            if(!Directory.Exists(logDirectory))
                Directory.CreateDirectory(logDirectory);

            DirectoryInfo dir = new DirectoryInfo(logDirectory);
            FileInfo[] files = dir.GetFiles();
            // Sorted newest first by last write time, then ten are skipped, so every file beyond
            // the ten newest is deleted.
            IEnumerable<FileInfo> oldFiles = (from x in files orderby x.LastWriteTime descending select x).Skip(10);
            foreach (FileInfo file in oldFiles)
            {
                file.Delete();
            }
            
            // The name carries the start time to the minute, so two starts within the same minute
            // share one file.
            logFile = logDirectory + "\\log-" + DateTime.Now.ToString("yyyy-M-dd--HHmm") + ".txt";
        }

        /// <summary>
        /// Once the file passes 2,000,000 bytes, the older half of its lines is dropped. A
        /// 1001-line file skips 500 lines and keeps the last 501. The info call re-enters log on
        /// the same thread, which the reentrant lock permits.
        /// </summary>
        public void keepLogFileWithinSize()
        {
            FileInfo f = new FileInfo(logFile);
            
            if(f.Length > 2000000)
            {
                String[] lines =  File.ReadAllLines(logFile);
               
                File.WriteAllLines(logFile, lines.Skip(lines.Length / 2).ToArray());
                info("Log file too big, truncated first halv of log file" + Environment.NewLine);
            }

        }

        public void setLogWindow(LoggerWindow lw)
        {
            this.logWin = lw;
        }

        public void setLogLevel(LogLevel ll)
        {
            this.logLvl = ll;
        }

        public LogLevel getLogLevel()
        {
            return logLvl;
        }

        public void clear()
        {
            lock (lockObject)
            {
                logEntries.Clear();
            }
        
        }

        public void info(String msg)
        {
            if (logLvl <= LogLevel.Info)
                log(msg, LVL_INFO);
        }
        public void error(String msg)
        {
            if (logLvl <= LogLevel.Error)
                log(msg, LVL_ERR);
        }
        public void fatal(String msg)
        {

            if (logLvl <= LogLevel.Fatal)
                log(msg, LVL_FATAL);
        }
        /// <summary>
        /// e.Message is appended directly after msg with no separator.
        /// </summary>
        public void error(String msg, Exception e)
        {
            if (logLvl <= LogLevel.Error)
                log(msg + e.Message, LVL_ERR);
        }

        public void debug(String msg)
        {
            if (logLvl <= LogLevel.Debug)
                log(msg, LVL_DBG);
        }

        /// <summary>
        /// The lock keeps the in-memory list and the file appends in the same order across threads.
        /// The window update is queued with BeginInvoke rather than run, so callers off the UI
        /// thread do not wait for it.
        /// </summary>
        private void log(String l, String lvl = "info")
        {

            //Logger isnt initialized
            if (!isInit)
            {
                return;
            }

            lock (lockObject)
            {

                LogEntry le = new LogEntry()
                {
                    msg = l,
                    lvl = lvl,
                    time = DateTime.Now
                };

          
                logEntries.Add(le);
                File.AppendAllText(logFile, le.time + ": " + le.lvl + ": " + le.msg + Environment.NewLine);
                this.keepLogFileWithinSize();

                logWin.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        logWin.addLog(le);

                    }));
            }
            
        }

        /// <summary>
        /// Writes to the base TextWriter first, then records the line as info, so it is subject to
        /// the Info filter.
        /// </summary>
        public override void WriteLine(string str)
        {
            base.Write(str);
            info(str);
        }


        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
