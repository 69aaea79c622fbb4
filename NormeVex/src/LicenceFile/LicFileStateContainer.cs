/*
 * Snapshot of a licence file's source, state and optional error, stamped with a fresh Id and a UTC
 * creation time. Only PreviousId, which links to the snapshot it was derived from, can change
 * after construction.
 */
using System;

namespace NormeVex.LicenceFile
{
    [Serializable]
    public class LicFileStateContainer
    {
        public Guid Id { get; } = Guid.NewGuid();

        internal LicFileStateContainer(Guid? previousStateId, LicFileSource licFileSource, LicFileState licFileState, bool isCachedLicFileState, Exception exception = null)
        {
            CreatedTimestampUTC = DateTime.UtcNow;
            PreviousId = previousStateId;
            Source = licFileSource;
            State = licFileState;
            IsCachedLicFileState = isCachedLicFileState;
            Exception = exception;
        }

        public DateTime CreatedTimestampUTC { get; }
        public System.Exception Exception { get; }
        public bool IsCachedLicFileState { get; }
        public Guid? PreviousId { get; set; }
        public LicFileState State { get; }

        internal LicFileSource Source { get; }
    }
}
