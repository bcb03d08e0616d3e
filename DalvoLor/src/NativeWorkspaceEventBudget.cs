namespace DalvoLor
{
    /// <summary>
    /// Limits what the window queues for the native workspace: the size of one event by its kind,
    /// and the bytes one poll returns.
    /// </summary>
    internal static class NativeWorkspaceEventBudget
    {
        private const int MaximumEventCharacters = 64 * 1024;
        /// <summary>
        /// Account, activity, invite and feedback states carry lists and attachment previews.
        /// </summary>
        private const int MaximumStateCharacters = 1024 * 1024;
        private const int MaximumPollBytes = 1024 * 1024;

        public static bool Accepts(string type, string text)
        {
            bool state = type == "account-center" || type == "activities" || type == "invite-history"
                || type == "feedback-state" || type == "native-feedback-state" || type == "native-organizer-state";
            return text.Length <= (state ? MaximumStateCharacters : MaximumEventCharacters);
        }

        /// <summary>
        /// The first event of a poll is always taken, so an event larger than the budget still
        /// goes out on its own instead of blocking the queue.
        /// </summary>
        public static bool TryAppend(ref int total, int bytes)
        {
            if (total != 0 && bytes > MaximumPollBytes - total) return false;
            total += bytes;
            return true;
        }
    }
}
