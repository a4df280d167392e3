/*
 * Names the job states as string constants and offers case-insensitive checks against them, so
 * "running" and "Running" count as the same state.
 */
using System;

namespace Evritra.Server.Honolulu.Common {
    [Serializable]
    public class JobState {
        public static readonly string Pending = "Pending";
        public static readonly string Running = "Running";
        public static readonly string Complete = "Complete";
        public static readonly string Failed = "Failed";
        public static readonly string Stopped = "Stopped";
        public static readonly string Cancelled = "Cancelled";
        public static readonly string Skipped = "Skipped";
        public static readonly string Staged = "Staged";

        /// <summary>
        /// Every known state, including the unfinished Pending, Running and Staged.
        /// </summary>
        private static readonly String[] _statesAll = {
            Pending, Running, Complete, Failed, Stopped, Cancelled, Skipped, Staged
        };

        /// <summary>
        /// Terminal states only; Pending, Running and Staged are excluded, so isFinished returns
        /// false for them.
        /// </summary>
        public static readonly String[] StatesFinished = {
            Complete, Failed, Stopped, Cancelled, Skipped
        };

        /// <summary>
        /// A null or unknown string returns false.
        /// </summary>
        public static bool isValidState(string stat) {
            if (stat != null && Array.Exists(_statesAll, e => e.Equals(stat, StringComparison.OrdinalIgnoreCase))) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each single-state check returns false for null, because Equals on the constant receives
        /// the argument.
        /// </summary>
        public static bool isPending(String stat) {
            return Pending.Equals(stat, StringComparison.OrdinalIgnoreCase);
        }

        public static bool isRunning(String stat) {
            return Running.Equals(stat, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for the five terminal states; null returns false.
        /// </summary>
        public static bool isFinished(String stat) {
            if (Array.Exists(StatesFinished, e => e.Equals(stat, StringComparison.OrdinalIgnoreCase))) {
                return true;
            }
            return false;
        }

        public static bool isSucceeded(string stat) {
            return Complete.Equals(stat, StringComparison.OrdinalIgnoreCase);
        }

        public static bool isFailed(string stat) {
            return Failed.Equals(stat, StringComparison.OrdinalIgnoreCase);
        }

        public static bool isCancelled(string stat) {
            return Cancelled.Equals(stat, StringComparison.OrdinalIgnoreCase);
        }

        public static bool isSkipped(string stat) {
            return Skipped.Equals(stat, StringComparison.OrdinalIgnoreCase);
        }

        public static bool isStopped(string stat) {
            return Stopped.Equals(stat, StringComparison.OrdinalIgnoreCase);
        }

        public static bool isStaged(string stat) {
            return Staged.Equals(stat, StringComparison.OrdinalIgnoreCase);
        }
    }
}
