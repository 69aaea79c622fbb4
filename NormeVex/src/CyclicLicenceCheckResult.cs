/*
 * Immutable snapshot of one CheckKey call: whether it was forced, the reported licence state and
 * source, the remaining countdown, and whether a refresh from the source was attempted.
 */
using NormeVex.LicenceFile;

namespace NormeVex
{
    internal class CyclicLicenceCheckResult
    {
        internal CyclicLicenceCheckResult(bool isCheckForced, LicFileState fileState, LicFileSource fileSource, int nextLicenceCheckRemainingMinutes, bool isUpdatedFromSource)
        {
            IsCheckForced = isCheckForced;
            FileState = fileState;
            FileSource = fileSource;
            NextLicenceCheckRemainingMinutes = nextLicenceCheckRemainingMinutes;
            IsUpdatedFromSource = isUpdatedFromSource;
        }

        internal bool IsCheckForced { get; }

        internal LicFileState FileState { get; }

        public LicFileSource FileSource { get; }

        /// <summary>
        /// Already rescheduled when a refresh ran in the same call.
        /// </summary>
        public int NextLicenceCheckRemainingMinutes { get; }

        public bool IsUpdatedFromSource { get; }
    }
}
