/*
 * Buffers log lines from any thread in a queue that one background thread writes to per-level
 * files, after rotating the files left by earlier runs. The static Logging class is the front:
 * Init picks the directory, rotates the base file and one prefixed file per level name, then
 * builds the LogInstance that owns the writers and the IO thread. Write checks the level, formats
 * the text and enqueues it; the IO thread dequeues in batches, notifies subscribers, writes
 * timestamped lines and flushes. Informational, Error and Mod share the Verbose writer and so land
 * in the base file, while each other level gets its own file. Init must run before LinkWriter,
 * Stop or the file getters, and Stop lets the queue drain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Server76.Logic.Common
{
    /// <summary>
    /// All members share baseLogger, which stays null until Init; IsEnabled, and so Write, quietly
    /// do nothing before then, while LinkWriter, Stop and the file getters throw
    /// NullReferenceException.
    /// </summary>
    public static class Logging
    {
        private static LogInstance baseLogger;
        /// <summary>
        /// Last id handed out by AddSubscriber; it is incremented atomically, so the first
        /// subscriber gets 1 and ids never repeat across threads.
        /// </summary>
        private static int lastSubscriberId;
        public static string LogDirectory { get; private set; }
        /// <summary>
        /// Read by every IsEnabled call on any thread; a change affects the next Write, not entries
        /// already queued.
        /// </summary>
        public static LogLevel LogVerbosity { get; set; }

        /// <summary>
        /// Each level's first declared name. The enum's later names are other spellings of the
        /// same values, so files and log lines use these names.
        /// </summary>
        public static readonly IReadOnlyDictionary<LogLevel, string> LevelNames = typeof(LogLevel)
            .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .GroupBy(f => (LogLevel)f.GetValue(null))
            .ToDictionary(g => g.Key, g => g.First().Name);

        public static void Init(string logFile, LogLevel verbosity = LogLevel.Informational)
        {
            LogVerbosity = verbosity;

            // A name with a directory part keeps that directory, made absolute from the working
            // directory; a bare name such as server.log goes to a logs folder under the
            // application base directory.
            if (Path.IsPathRooted(logFile) || !string.IsNullOrEmpty(Path.GetDirectoryName(logFile)))
            {
                LogDirectory = Path.GetDirectoryName(Path.GetFullPath(logFile));
            }
            else
            {
                LogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            }

            // Only the bare name is kept from here on, because the directory now lives in
            // LogDirectory.
            logFile = Path.GetFileName(logFile);

            if (!Directory.Exists(LogDirectory))
            {
                Directory.CreateDirectory(LogDirectory);
            }

            // Rotation has to finish before LogInstance opens its writers, because those writers
            // overwrite the current files.
            RotateLogs(LogDirectory, logFile);

            IEnumerable<string> names = LevelNames.Values;

            // Rotates a prefixed file for every level name, including the levels that write into
            // the base file and so never get a file of their own.
            foreach (string name in names)
            {
                RotateLogs(LogDirectory, $"{name}_{logFile}");
            }

            baseLogger = new LogInstance(LogDirectory, logFile);
        }

        /// <summary>
        /// Keeps the current file plus four older copies: for server.log, server_4.log is deleted,
        /// _3 becomes _4, _2 becomes _3, _1 becomes _2 and server.log becomes server_1.log. Going
        /// from oldest to newest frees each target name before it is reused, since File.Move fails
        /// when the target exists.
        /// </summary>
        private static void RotateLogs(string logsDirectory, string currentLogFile)
        {
            string baseFileName = Path.GetFileNameWithoutExtension(currentLogFile);
            string extension = Path.GetExtension(currentLogFile);

            string file5 = Path.Combine(logsDirectory, $"{baseFileName}_4{extension}");
            string file4 = Path.Combine(logsDirectory, $"{baseFileName}_3{extension}");
            string file3 = Path.Combine(logsDirectory, $"{baseFileName}_2{extension}");
            string file2 = Path.Combine(logsDirectory, $"{baseFileName}_1{extension}");
            string file1 = Path.Combine(logsDirectory, currentLogFile);

            // Rotate logs

            if (File.Exists(file5))
            {
                File.Delete(file5);
            }

            if (File.Exists(file4))
            {
                File.Move(file4, file5);
            }

            if (File.Exists(file3))
            {
                File.Move(file3, file4);
            }

            if (File.Exists(file2))
            {
                File.Move(file2, file3);
            }

            if (File.Exists(file1))
            {
                File.Move(file1, file2);
            }
        }

        /// <summary>
        /// The fromSource level takes the writer held by toTarget, so its lines land in that file
        /// and it counts as enabled at any verbosity. Without force this throws if fromSource
        /// already has a writer, as every level does after the constructor; force drops that writer
        /// first.
        /// </summary>
        public static void LinkWriter(LogLevel toTarget, LogLevel fromSource, bool force = false)
        {
            baseLogger.LinkWriter(toTarget, fromSource, force);
        }

        /// <summary>
        /// Entries queued after the IO loop has ended stay in the queue and are not written.
        /// </summary>
        public static void Stop()
        {
            baseLogger.Stop();
        }

        public static void Write(LogLevel verbosity, string message = null)
        {
            if (!IsEnabled(verbosity)) return;

            if (!string.IsNullOrEmpty(message))
            {
                WriteMessage(verbosity, message);
            }
        }

        // check verbosity before running expensive getobjectanmess
        public static bool IsEnabled(LogLevel verbosity)
        {
            return baseLogger?.IsEnabled(verbosity) ?? false;
        }

        /// <summary>
        /// When the template and arguments don't match, string.Format throws and the raw template
        /// with comma-joined arguments is logged at Error instead; Error is linked in the
        /// constructor, so this fallback passes the enabled check at any verbosity.
        /// </summary>
        public static void Write(LogLevel verbosity, string message, params object[] formatting)
        {
            if (!IsEnabled(verbosity)) return;

            if (!string.IsNullOrEmpty(message))
            {
                try
                {
                    WriteMessage(verbosity, string.Format(message, formatting));
                }
                catch
                {
                    WriteMessage(LogLevel.Error, $"Failed to log message {message} with parameters {string.Join(",", formatting)}");
                }
            }
        }

        public static void Info(string message) => Write(LogLevel.Informational, message);

        public static void Warn(string message) => Write(LogLevel.Warning, message);

        /// <summary>
        /// The confirmation is logged at Informational, which is linked and so is written whatever
        /// level was just set.
        /// </summary>
        public static void SetLogLevel(LogLevel logLevel)
        {
            LogVerbosity = logLevel;
            Write(LogLevel.Informational, "Setting Log Level to {0}", logLevel);
        }

        public static string GetCurrentLogFile()
        {
            return baseLogger.LogFilePath;
        }

        /// <summary>
        /// GetLogFile rebuilds the name from the level name, the base file name without its
        /// extension, and .log; for server.log this is the name the constructor opened for that
        /// level.
        /// </summary>
        public static string GetCurrentPacketLogFile()
        {
            return baseLogger.GetLogFile(LogLevel.PacketLogging);
        }

        private static void WriteMessage(LogLevel verbosity, string message, int peerID = -1)
        {
            baseLogger.Write(verbosity, message);
        }

        /// <summary>
        /// The Verbose line naming the caller is written only when Verbose is enabled. The returned
        /// id is the key RemoveSubscriber needs, and TryAdd cannot collide because each id is new.
        /// </summary>
        public static int AddSubscriber(Action<LogLevel, string> subscriber)
        {
            Logging.Write(LogLevel.Verbose, "Adding logging subscriber at {0}", StackTrace.WhoCalled("AddSubscriber"));
            int id = Interlocked.Increment(ref lastSubscriberId);
            Subscribers.TryAdd(id, subscriber);
            return id;
        }

        /// <summary>
        /// An unknown or already removed id is ignored; a subscriber that is being invoked when it
        /// is removed still finishes that call.
        /// </summary>
        public static void RemoveSubscriber(int subscriberId)
        {
            Subscribers.TryRemove(subscriberId, out _);
        }
        /// <summary>
        /// Concurrent, so subscribers can be added or removed on any thread while the IO thread
        /// enumerates it.
        /// </summary>
        public static ConcurrentDictionary<int, Action<LogLevel, string>> Subscribers { get; private set; } = new();
    }

    // internal struct to hold log messages for io thread processing
    internal struct MsgEntry
    {
        public LogLevel LogLevel { get; set; }
        public string Message { get; set; }
    }

    // internal class to handle log io
    internal class LogInstance
    {
        /// <summary>
        /// Maps each level to its writer; several levels can point at the same StreamWriter
        /// instance, so there is not one file per key.
        /// </summary>
        private readonly Dictionary<LogLevel, StreamWriter> writers = new Dictionary<LogLevel, StreamWriter>();
        /// <summary>
        /// Filled by any thread that calls Write and drained only by ioThread.
        /// </summary>
        private readonly ConcurrentQueue<MsgEntry> ioQueue;
        private readonly Thread ioThread;
        /// <summary>
        /// Cleared by Stop; the IO loop then carries on until the queue is empty.
        /// </summary>
        private bool isRunning = true;
        public string BaseLogDirectory { get; set; }
        public string LogFilePath { get; }

        /// <summary>
        /// Every level ever passed as the target of LinkWriter; such levels are enabled at any
        /// verbosity and are sent to subscribers.
        /// </summary>
        private readonly List<LogLevel> Linked = new List<LogLevel>();

        public LogInstance(string baseLogDirectory, string file)
        {
            BaseLogDirectory = baseLogDirectory;

            string logFilePath = Path.Combine(baseLogDirectory, file);
            LogFilePath = logFilePath;

            ioQueue = new();
            // Being a background thread, it does not keep the process alive. Stop ends the loop
            // once the queue is empty, and the loop then flushes every writer.
            ioThread = new Thread(() => { ProcessQueue(); }) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            ioThread.Start();

            // The base file becomes Verbose's writer, and Informational, Error and Mod are then
            // mapped onto it, so these four levels share one file.
            AddWriter(LogLevel.Verbose, logFilePath);
            LinkWriter(LogLevel.Verbose, LogLevel.Informational);
            LinkWriter(LogLevel.Verbose, LogLevel.Error);
            LinkWriter(LogLevel.Verbose, LogLevel.Mod);

            // Those four levels already have the shared writer; each remaining level name opens
            // its own file, named as the level name, an underscore and the base file name.
            string[] exclude = { nameof(LogLevel.Informational), nameof(LogLevel.Error), nameof(LogLevel.Mod), nameof(LogLevel.Verbose) };
            string[] others = Logging.LevelNames.Values.Except(exclude).ToArray();

            foreach (string otherLogLevel in others)
            {
                string otherFile = Path.Combine(baseLogDirectory, $"{otherLogLevel}_{file}");
                AddWriter(Enum.Parse<LogLevel>(otherLogLevel), otherFile);
            }
        }

        /// <summary>
        /// Waits (at most two seconds) until the IO thread has written what was queued before.
        /// </summary>
        public void Stop()
        {
            isRunning = false;
            ioThread.Join(2000);
        }

        /// <summary>
        /// Runs on the IO thread and calls all subscribers in parallel, returning only when every
        /// one has finished, so a slow subscriber delays file output. An exception from one comes
        /// out as an AggregateException caught in ProcessQueue, and that entry is then not written
        /// to its file.
        /// </summary>
        public virtual void NotifySubscribers(LogLevel level, string message)
        {
            if (Logging.Subscribers != null)
            {
                Parallel.ForEach(Logging.Subscribers, (subscriber) =>
                {
                    subscriber.Value?.Invoke(level, message);
                });
            }
        }

        /// <summary>
        /// Only enqueues; the timestamp and the file write happen later on the IO thread.
        /// </summary>
        public void Write(LogLevel verbosity, string message)
        {
            if (!IsEnabled(verbosity))
            {
                return;
            }

            ioQueue.Enqueue(new MsgEntry { LogLevel = verbosity, Message = message });
        }

        /// <summary>
        /// A level passes if verbosity is Verbose or higher, which enables everything, if its value
        /// is at or below the current verbosity, or if it has been linked.
        /// </summary>
        public bool IsEnabled(LogLevel level)
        {
            return Logging.LogVerbosity >= LogLevel.Verbose || level <= Logging.LogVerbosity || Linked.Contains(level);
        }

        private void AddWriter(LogLevel level, string file)
        {
            if (!writers.ContainsKey(level))
            {
                // This StreamWriter constructor creates or overwrites the file, which is why Init
                // rotates first. AutoFlush is off and ProcessQueue flushes after each batch.
                writers.Add(level, new StreamWriter(file) { AutoFlush = false });
            }
        }

        /// <summary>
        /// Gives target the writer of source; source must already have a writer, or the indexer
        /// throws KeyNotFoundException.
        /// </summary>
        public void LinkWriter(LogLevel source, LogLevel target, bool force = false)
        {
            if (force)
            {
                writers.Remove(target);
            }

            Linked.Add(target);
            writers.Add(target, writers[source]);
        }

        private void ProcessQueue()
        {
            // Collects the distinct writers touched in one batch, so each is flushed once even
            // when several levels share a writer.
            HashSet<StreamWriter> flushBuffer = new HashSet<StreamWriter>();

            // Keeps looping after Stop until the queue is empty, so messages queued before Stop
            // still reach their files.
            while (isRunning || !ioQueue.IsEmpty)
            {
                try
                {
                    int processed = 0;

                    // Takes at most 512 entries per pass before flushing, so a steady stream still
                    // reaches disk in bounded chunks.
                    do
                    {
                        if (!ioQueue.TryDequeue(out MsgEntry msgEntry)) break;

                        // notify
                        if (msgEntry.LogLevel <= LogLevel.Verbose || IsLinkedToVerbose(msgEntry.LogLevel))
                        {
                            NotifySubscribers(msgEntry.LogLevel, msgEntry.Message);
                        }

                        // After the constructor every declared level has an entry here.
                        StreamWriter writer = writers[msgEntry.LogLevel];

                        if (msgEntry.LogLevel <= LogLevel.Verbose)
                        {
                            // The time is taken when the entry is written, not when it was queued:
                            // abbreviated month, day, two-digit year, then the time down to
                            // ten-thousandths of a second. Only levels at or below Verbose get the
                            // level name in the line.
                            writer.WriteLine($"{DateTime.Now:MMM-dd-yy HH:mm:ss.ffff} {Logging.LevelNames[msgEntry.LogLevel]}: {msgEntry.Message}");
                        }
                        else
                        {
                            writer.WriteLine($"{DateTime.Now:MMM-dd-yy HH:mm:ss.ffff}: {msgEntry.Message}");
                        }

                        flushBuffer.Add(writer);
                    } while (++processed < 512);

                    if (flushBuffer.Count > 0)
                    {
                        foreach (StreamWriter streamWriter in flushBuffer)
                        {
                            try
                            {
                                streamWriter.Flush();
                            }
                            catch { }
                        }

                        flushBuffer.Clear();
                    }

                    // An empty pass sleeps 15 ms instead of spinning; any pass that took entries
                    // loops straight back.
                    if (processed == 0)
                    {
                        Thread.Sleep(15);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in a pass, such as from a subscriber, is printed to the
                    // console and the loop goes on; writers touched before it stay in flushBuffer
                    // and are flushed in a later pass.
                    Console.WriteLine("Error during LOG dequeue write - error {0}", ex);
                }
            }

            // Final flush after the queue has drained, so buffered lines reach disk before the
            // thread ends.
            foreach (KeyValuePair<LogLevel, StreamWriter> writer in writers)
            {
                try
                {
                    writer.Value.Flush();
                }
                catch { }
            }
        }

        /// <summary>
        /// True for any linked level, whichever writer it was linked to, not only Verbose's.
        /// </summary>
        private bool IsLinkedToVerbose(LogLevel logLevel)
        {
            return Linked.Contains(logLevel);
        }

        public string GetLogFile(LogLevel level)
        {
            return Path.Combine(BaseLogDirectory, $"{Logging.LevelNames[level]}_{Path.GetFileNameWithoutExtension(LogFilePath)}.log");
        }
    }
}
