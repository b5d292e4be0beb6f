namespace ObveRa.Inputs
{
    /// <summary>How a rebind ended.</summary>
    public enum InputRebindStatus
    {
        /// <summary>A new binding was stored.</summary>
        Completed,

        /// <summary>The player cancelled or the rebind timed out.</summary>
        Canceled,

        /// <summary>A conflict policy refused the new path; nothing was bound.</summary>
        RejectedByConflict,

        /// <summary>The rebind operation itself failed.</summary>
        Failed,
    }

    /// <summary>Outcome of a single rebind.</summary>
    public readonly struct InputRebindResult
    {
        /// <summary>How the rebind ended.</summary>
        public InputRebindStatus Status { get; }

        /// <summary>
        /// The selected path (<see cref="InputRebindStatus.Completed"/>) or rejected path
        /// (<see cref="InputRebindStatus.RejectedByConflict"/>). null otherwise.
        /// </summary>
        public string NewPath { get; }

        /// <summary>
        /// The action involved in a conflict with the new path, if any. null otherwise.
        /// </summary>
        public string ConflictingActionName { get; }

        /// <summary>True only when the binding was actually applied.</summary>
        public bool IsCompleted => Status == InputRebindStatus.Completed;

        /// <summary>
        /// Private, so a result is built only through the factories below, each setting just the
        /// fields its status documents.
        /// </summary>
        private InputRebindResult(InputRebindStatus status, string newPath, string conflictingActionName)
        {
            Status = status;
            NewPath = newPath;
            ConflictingActionName = conflictingActionName;
        }

        /// <summary>
        /// A completed rebind can still name a conflicting action, when the path was let through
        /// despite that conflict.
        /// </summary>
        internal static InputRebindResult Completed(string newPath, string conflictingActionName) =>
            new InputRebindResult(InputRebindStatus.Completed, newPath, conflictingActionName);

        /// <summary>
        /// Canceled and Failed carry neither path nor conflict.
        /// </summary>
        internal static InputRebindResult Canceled() =>
            new InputRebindResult(InputRebindStatus.Canceled, null, null);

        /// <summary>
        /// Keeps the refused path, so the caller can show what clashed and with which action.
        /// </summary>
        internal static InputRebindResult RejectedByConflict(string newPath, string conflictingActionName) =>
            new InputRebindResult(InputRebindStatus.RejectedByConflict, newPath, conflictingActionName);

        internal static InputRebindResult Failed() =>
            new InputRebindResult(InputRebindStatus.Failed, null, null);
    }
}
