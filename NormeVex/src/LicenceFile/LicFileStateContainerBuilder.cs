/*
 * Assembles a new LicFileStateContainer from optional inputs and records it in the shared
 * LicFileStateContainerList. The Use overloads only store values and return the builder for
 * chaining. Build merges them: it starts from a given container, an explicit source replaces that
 * container's source, and an explicit state replaces both its state and its exception.
 */
using System;

namespace NormeVex.LicenceFile
{
    internal class LicFileStateContainerBuilder
    {
        Exception m_exception;
        bool m_isSourceSet;
        bool m_isStateContainerSet;
        bool m_isStateSet;

        LicFileSource? m_licFileSource;
        LicFileState? m_licFileState;
        LicFileStateContainer m_licFileStateContainer;

        /// <summary>
        /// Initializes a new instance of the <see cref="LicFileStateContainerBuilder"/> class.
        /// </summary>
        internal LicFileStateContainerBuilder()
        {
        }

        internal LicFileStateContainer Build(bool isCachedLicFileState)
        {
            LicFileStateContainer licFileStateContainer = null;
            LicFileSource? resultLicFileSource = null;
            LicFileState? resultLicFileState = null;
            Exception resultException = null;

            if (m_isStateContainerSet)
            {
                licFileStateContainer = m_licFileStateContainer;
                resultLicFileSource = m_licFileStateContainer.Source;
                resultLicFileState = m_licFileStateContainer.State;
                resultException = m_licFileStateContainer.Exception;
            }

            if (m_isSourceSet)
            {
                resultLicFileSource = m_licFileSource;
            }

            if (m_isStateSet)
            {
                resultLicFileState = m_licFileState.Value;
                resultException = m_exception;
            }

            // The base container's Id becomes PreviousId, chaining the states. Some Use call must
            // supply a source and a state, otherwise .Value throws InvalidOperationException. For
            // example, Use(old).Use(x) keeps old's source, takes state x and clears old's
            // exception when none is passed.
            var result = new LicFileStateContainer(licFileStateContainer?.Id, resultLicFileSource.Value, resultLicFileState.Value,
                isCachedLicFileState, resultException);

            // Every Build registers its result, so calling Build twice on one builder adds two
            // entries.
            LicFileStateContainerList.Instance.Add(result);

            return result;
        }

        internal LicFileStateContainerBuilder Use(LicFileSource licFileSource)
        {
            m_isSourceSet = true;
            m_licFileSource = licFileSource;
            return this;
        }

        internal LicFileStateContainerBuilder Use(LicFileStateContainer licFileStateContainer)
        {
            m_isStateContainerSet = true;
            m_licFileStateContainer = licFileStateContainer ?? throw new ArgumentNullException(nameof(licFileStateContainer));
            return this;
        }

        internal LicFileStateContainerBuilder Use(LicFileState licFileState, Exception exception = null)
        {
            m_isStateSet = true;
            m_licFileState = licFileState;
            m_exception = exception;
            return this;
        }
    }
}
