using System;

namespace ObveRa.Core
{
    /// <summary>
    /// The outcome of initializing a coordinator's systems: every system initialized,
    /// the boot halted on a fatal failure, or the boot was cancelled.
    /// </summary>
    public class SystemInitializationResult
    {
        public SystemInitializationOutcome Outcome { get; }

        /// <summary>True when initialization finished without a halt or cancellation.</summary>
        public bool Success => Outcome == SystemInitializationOutcome.Completed;

        /// <summary>True when a system reported the failure as fatal and stopped the boot.</summary>
        public bool Halted => Outcome == SystemInitializationOutcome.Halted;

        /// <summary>True when initialization was cancelled before it finished.</summary>
        public bool Cancelled => Outcome == SystemInitializationOutcome.Cancelled;

        /// <summary>
        /// ID of the system that halted initialization. Only set when <see cref="Halted"/> is <see langword="true"/>.
        /// </summary>
        public string HaltedBySystemId { get; }

        /// <summary>
        /// The exception that halted initialization, if any. Only set when <see cref="Halted"/> is <see langword="true"/>.
        /// </summary>
        public Exception HaltException { get; }

        /// <summary>Number of systems that finished initializing successfully.</summary>
        public int InitializedCount { get; }

        /// <summary>
        /// Number of systems whose initialization initially failed but were RECOVERED
        /// (supervisor fallback via <see cref="IRecoverableSystem"/>); they are never tallied as skipped.
        /// </summary>
        public int RecoveredCount { get; }

        /// <summary>
        /// Number of systems that were skipped because their initialization failed but had no recovery path.
        /// </summary>
        public int SkippedCount { get; }

        /// <summary>
        /// Private, so instances come only from the three factories, and HaltedBySystemId and
        /// HaltException are set only through HaltedBy.
        /// </summary>
        private SystemInitializationResult(
            SystemInitializationOutcome outcome,
            string haltedBySystemId,
            Exception haltException,
            int initializedCount,
            int recoveredCount,
            int skippedCount)
        {
            Outcome = outcome;
            HaltedBySystemId = haltedBySystemId;
            HaltException = haltException;
            InitializedCount = initializedCount;
            RecoveredCount = recoveredCount;
            SkippedCount = skippedCount;
        }

        /// <summary>
        /// Completed even when systems were skipped; SkippedCount tells a degraded boot from a full
        /// one.
        /// </summary>
        public static SystemInitializationResult Succeeded(int initialized, int recovered, int skipped)
        {
            return new SystemInitializationResult(SystemInitializationOutcome.Completed, null, null, initialized, recovered, skipped);
        }

        /// <summary>
        /// The counts are taken when the boot stopped and exclude the halted systems, so they need
        /// not add up to the number of registered systems.
        /// </summary>
        public static SystemInitializationResult HaltedBy(string systemId, Exception exception, int initialized, int recovered, int skipped)
        {
            return new SystemInitializationResult(SystemInitializationOutcome.Halted, systemId, exception, initialized, recovered, skipped);
        }

        /// <summary>
        /// Systems in levels that never started appear in no count.
        /// </summary>
        public static SystemInitializationResult CancelledAfter(int initialized, int recovered, int skipped)
        {
            return new SystemInitializationResult(SystemInitializationOutcome.Cancelled, null, null, initialized, recovered, skipped);
        }
    }
}
