// Stand-in for WuLiSrvcClient, the client of the web licence server (a licence server that is not
// here). Licence rule: the service always refuses. GetLicence throws, the expired exception where
// its switch says so and a general refusal otherwise; LogOutLicence answers not successful. The
// key container store keeps the token in its file for real.
using System;
using System.IO;
using System.Runtime.Serialization;

namespace WuLiSrvcClient
{
    public class LannozoLicenceService : IDisposable
    {
        private readonly Func<bool> m_throwsLicenceExpiredException;

        public LannozoLicenceService(Func<bool> throwsLicenceExpiredException, Func<bool> throwsGeneralException)
        {
            m_throwsLicenceExpiredException = throwsLicenceExpiredException;
        }

        public string GetLicence(string serialNumber, string licenceKey, string localLicenceFileName, string keyContainer)
        {
            if (m_throwsLicenceExpiredException())
            {
                throw new LannozoLicenceServiceLicenceExpiredException("The licence with serial number '" + serialNumber + "' has expired.");
            }

            throw new InvalidOperationException("The licence server refused the licence for serial number '" + serialNumber + "'.");
        }

        public LannozoLicenceServiceResult LogOutLicence(string keyContainer)
        {
            return new LannozoLicenceServiceResult(false, "The licence server refused to log out the licence.");
        }

        public void Dispose()
        {
        }
    }

    public class LannozoLicenceServiceResult
    {
        public LannozoLicenceServiceResult(bool isSuccess, string message)
        {
            IsSuccess = isSuccess;
            Message = message;
        }

        public bool IsSuccess { get; }

        public string Message { get; }
    }

    [Serializable]
    public class LannozoLicenceServiceLicenceExpiredException : Exception
    {
        public LannozoLicenceServiceLicenceExpiredException(string message) : base(message)
        {
        }

        protected LannozoLicenceServiceLicenceExpiredException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Keeps the key container (the token of the web licence) in the token file.
    /// </summary>
    public class LannozoLicenceServiceKeyContainerStore
    {
        public LannozoLicenceServiceKeyContainerStore(string tokenFileName)
        {
            TokenFileName = tokenFileName;
        }

        public string TokenFileName { get; }

        public string KeyContainer => File.Exists(TokenFileName) ? File.ReadAllText(TokenFileName) : null;

        public void Save(string keyContainer)
        {
            File.WriteAllText(TokenFileName, keyContainer);
        }

        public void Delete()
        {
            File.Delete(TokenFileName);
        }
    }
}
