/*
 * Appends timestamped, levelled lines to one log file and keeps the newest LAST_MESSAGES_COUNT of
 * them in memory; one lock covers the queue, the appends and the reads, so lines from different
 * threads do not interleave or get read half written.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Central.Mobile.Main.Utilities
{
    // Writes the log to a file in the app's data folder; the previous run's file is kept beside it.
    public class FileLog : Log
    {
        private readonly string _path;
        private readonly Queue<string> _lastMessages = new Queue<string>();
        private readonly object _lock = new object();

        public FileLog(string path)
        {
            _path = path;
            // Rotation at start: any existing file overwrites the previous copy and is removed, so
            // the current file is empty until the first Write and only one earlier run is kept.
            if (File.Exists(path))
            {
                File.Copy(path, PreviousPath, true);
                File.Delete(path);
            }
        }

        private string PreviousPath => _path + ".previous";

        public override void Debug(string origin, object message) => Write("DEBUG", origin, message);
        public override void Info(string origin, object message) => Write("INFO", origin, message);
        public override void Warning(string origin, object message) => Write("WARNING", origin, message);
        public override void Error(string origin, object message) => Write("ERROR", origin, message);
        public override void Event(string origin, object message) => Write("EVENT", origin, message);

        public override string[] GetLastMessages()
        {
            lock (_lock)
            {
                return _lastMessages.ToArray();
            }
        }

        public override string GetLogFileContent(bool previous = false)
        {
            lock (_lock)
            {
                var path = previous ? PreviousPath : _path;
                // A missing file reads as an empty string, as happens right after start before
                // anything is logged.
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
        }

        private void Write(string level, string origin, object message)
        {
            // Each line holds local time to the millisecond, the level, the origin in brackets,
            // then the message's text.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{origin}] {message}";
            lock (_lock)
            {
                _lastMessages.Enqueue(line);
                while (_lastMessages.Count > LAST_MESSAGES_COUNT)
                {
                    _lastMessages.Dequeue();
                }
                File.AppendAllText(_path, line + Environment.NewLine);
            }
        }
    }
}
