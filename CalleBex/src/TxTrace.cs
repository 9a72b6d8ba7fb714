using System;
using System.Diagnostics;
using System.Threading;
using Autodesk.Revit.DB;
using DrateNex;

namespace CalleBex
{
    /// <summary>Single place for trace-only instrumentation that must never affect production control
    /// flow. Two responsibilities:
    ///
    ///  1. Time Transaction.Commit() so the trace log shows which transaction is paying for Revit's
    ///     commit-time regeneration.
    ///  2. Count + label every Document.Regenerate() call so a per-run trace shows the total regen
    ///     count, in order, plus how long each one took.
    ///
    /// Both methods skip timing and logging when GarvetiaConfig.EnableTraceLog is false.</summary>
    internal static class TxTrace
    {
        /// <summary>
        /// The counter only advances while tracing is on. It is shared across threads through
        /// Interlocked and runs until ResetRegenCounter.
        /// </summary>
        private static int _regenSeq;

        /// <summary>Commits a transaction and, when trace logging is on, times the commit so the
        /// log shows how long the commit took.</summary>
        public static TransactionStatus CommitTraced(Transaction t)
        {
            // A null transaction returns Uninitialized without committing anything.
            if (t == null)
                return TransactionStatus.Uninitialized;
            if (!GarvetiaConfig.EnableTraceLog)
                return t.Commit();

            string name = t.GetName();
            var sw = Stopwatch.StartNew();
            // Only the commit itself is timed. Reading the name before starting the stopwatch
            // keeps it out of commitMs.
            TransactionStatus status = t.Commit();
            sw.Stop();
            DrateNex.TraceLog.LogMessage(
                "Transaction.Commit.Perf",
                $"tx={name}; status={status}; commitMs={sw.ElapsedMilliseconds}");
            return status;
        }

        /// <summary>Resets the per-run regen counter so the next batch of
        /// <see cref="RegenerateTraced"/> calls starts at sequence #1 again.</summary>
        public static void ResetRegenCounter()
        {
            Interlocked.Exchange(ref _regenSeq, 0);
        }

        /// <summary>Calls <see cref="Document.Regenerate"/> with a numbered trace label, so the total
        /// regen count is visible at a glance; the per-call label captures the reason.</summary>
        public static void RegenerateTraced(Document doc, string reason)
        {
            if (doc == null)
                return;
            if (!GarvetiaConfig.EnableTraceLog)
            {
                // Bare call, exceptions swallowed.
                try { doc.Regenerate(); } catch { }
                return;
            }

            int seq = Interlocked.Increment(ref _regenSeq);
            var sw = Stopwatch.StartNew();
            try
            {
                doc.Regenerate();
            }
            catch { }
            // The logged time includes a failed attempt, and the line is still written with its
            // sequence number.
            sw.Stop();

            DrateNex.TraceLog.LogMessage(
                "Doc.Regenerate.Perf",
                $"seq={seq}; reason={reason}; regenMs={sw.ElapsedMilliseconds}");
        }
    }
}
