/*
 * Buffers text lines for one diagnostics file under the server's ModData/rentevo folder and
 * appends them to disk in batches. Append resolves the path on first use, accepts lines until the
 * row budget is spent, and writes the buffer out once 128 lines are pending or 2000 ms have passed
 * since the last write. Flush and the static FlushAll force out whatever remains. Every instance
 * registers itself in a static list at construction so FlushAll can reach it. Buffer and counters
 * are guarded by a per-instance lock, while file I/O runs after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Single-file buffered line logger with a row budget.
    /// </summary>
    public sealed class DiagFileLog
    {
        /// <summary>
        /// Every constructed instance is added here and never removed; FlushAll reads it through
        /// RegistryGate.
        /// </summary>
        private static readonly List<DiagFileLog> AllInstances = new List<DiagFileLog>();
        private static readonly object RegistryGate = new object();
        public const int FlushEveryLines = 128;
        public const long FlushEveryMs = 2000L;
        private readonly object _gate = new object();
        private readonly StringBuilder _buffer = new StringBuilder(8 * 1024);
        private string _path;
        /// <summary>
        /// Set once path lookup has thrown, so later calls stop retrying and stop logging the
        /// warning.
        /// </summary>
        private bool _pathResolutionFailed;
        private int _bufferedLines;
        private long _rowsAccepted;
        private long _rowsDropped;
        private long _lastFlushMs;
        /// <summary>
        /// Ensures the budget notice is written only once; after it, over-budget lines only
        /// increase the dropped counter.
        /// </summary>
        private bool _budgetNoticeQueued;

        public string FileName { get; }
        public int RowBudget { get; }
        public long RowsAccepted
        {
            get { return _rowsAccepted; }
        }

        public long RowsDropped
        {
            get { return _rowsDropped; }
        }

        public string ResolvedPath
        {
            get { return _path; }
        }

        public DiagFileLog(string fileName, int rowBudget = 200000)
        {
            FileName = fileName;
            RowBudget = rowBudget;
            _lastFlushMs = Environment.TickCount64;
            lock (RegistryGate)
            {
                AllInstances.Add(this);
            }
        }

        /// <summary>
        /// Only a server API can resolve the path; with any other API the method returns without
        /// setting anything, so a later call can still resolve it.
        /// </summary>
        public void EnsurePath(ICoreAPI api)
        {
            if (_path != null || _pathResolutionFailed)
            {
                return;
            }
            ICoreServerAPI serverApi = api as ICoreServerAPI;
            if (serverApi == null)
            {
                return;
            }
            try
            {
                string dataDir = serverApi.GetOrCreateDataPath("ModData/rentevo");
                _path = System.IO.Path.Combine(dataDir, FileName);
            }
            catch (Exception ex)
            {
                _pathResolutionFailed = true;
                serverApi.Logger.Warning("[shipwright] diag log path init failed for {0}: {1}", FileName, ex.Message);
            }
        }

        public void Append(ICoreAPI api, string line)
        {
            EnsurePath(api);
            // Without a resolved path the line is discarded and counted neither as accepted nor as
            // dropped.
            if (_path == null)
            {
                return;
            }
            string toWrite = null;
            lock (_gate)
            {
                if (_rowsAccepted >= RowBudget)
                {
                    _rowsDropped++;
                    if (_budgetNoticeQueued)
                    {
                        return;
                    }
                    _budgetNoticeQueued = true;
                    _buffer.Append("=== row budget of ")
                        .Append(RowBudget)
                        .Append(" lines reached; further lines dropped ===")
                        .Append(Environment.NewLine);
                    _bufferedLines++;
                }
                else
                {
                    _rowsAccepted++;
                    _buffer.Append(line).Append(Environment.NewLine);
                    _bufferedLines++;
                }
                // The time check only runs when a line arrives, so a quiet log keeps its tail
                // buffered until Flush or FlushAll is called.
                long now = Environment.TickCount64;
                if (_bufferedLines >= FlushEveryLines || now - _lastFlushMs >= FlushEveryMs)
                {
                    // The text is taken out under the lock and written after it, so concurrent
                    // appenders are not blocked on disk I/O.
                    toWrite = _buffer.ToString();
                    _buffer.Clear();
                    _bufferedLines = 0;
                    _lastFlushMs = now;
                }
            }
            if (toWrite != null)
            {
                WriteOut(toWrite);
            }
        }

        public void Flush()
        {
            string toWrite;
            lock (_gate)
            {
                if (_bufferedLines == 0)
                {
                    return;
                }
                toWrite = _buffer.ToString();
                _buffer.Clear();
                _bufferedLines = 0;
                _lastFlushMs = Environment.TickCount64;
            }
            WriteOut(toWrite);
        }

        private void WriteOut(string text)
        {
            // Write errors are swallowed, so a failed write loses that batch without affecting the
            // caller.
            if (_path == null || text.Length == 0)
            {
                return;
            }
            try
            {
                System.IO.File.AppendAllText(_path, text);
            }
            catch (Exception)
            {
            }
        }

        public static void FlushAll()
        {
            DiagFileLog[] snapshot;
            lock (RegistryGate)
            {
                // Copying the registry lets each Flush run without holding RegistryGate.
                snapshot = AllInstances.ToArray();
            }
            foreach (DiagFileLog log in snapshot)
            {
                log.Flush();
            }
        }
    }
}
