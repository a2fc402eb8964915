/*
 * Defines the repository exception hierarchy and a Wrap helper that maps lower-level errors onto
 * it. Storage errors become RepositoryStorageException, with no-such-key errors becoming
 * RepositoryNoSuchArtifactException instead. HTTP errors become RepositoryRemoteException, and
 * anything else is wrapped in the base type. Each type carries a serialization constructor because
 * it is marked [Serializable].
 */
using System;
using System.Net.Http;
using System.Runtime.Serialization;

using Deployment.Storage;

namespace Deployment.Repository
{
    [Serializable]
    public class RepositoryException : Exception
    {
        public RepositoryException(String message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Serialization constructor that rebuilds the exception from SerializationInfo; the
        /// subclasses below repeat this pattern.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        protected RepositoryException(SerializationInfo info, StreamingContext context) : base(info, context)
        { }

        /// <summary>
        /// Returns rather than throws, so callers write throw Wrap(ex) and choose where the stack
        /// trace starts.
        /// </summary>
        public static Exception Wrap(Exception ex)
        {
            switch (ex)
            {
                // Cases are tested top to bottom, so this case wins over the general
                // StorageException case for any exception matching both; the original exception is
                // not kept as inner exception.
                case StorageNoSuchKeyException _:
                    return new RepositoryNoSuchArtifactException("No such artifact.");
                case StorageException knownEx:
                    return new RepositoryStorageException(knownEx);
                case HttpRequestException httpEx:
                    return new RepositoryRemoteException(httpEx);
                // Already-wrapped exceptions pass through so they are not wrapped twice, and
                // cancellations stay catchable as OperationCanceledException.
                case RepositoryException _:
                case OperationCanceledException _:
                    return ex;
                default:
                    return new RepositoryException(ex.Message, ex);
            }
        }
    }

    [Serializable]
    public class RepositoryNoSuchArtifactException : RepositoryException
    {
        public RepositoryNoSuchArtifactException(String message)
            : base(message,null)
        { }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        protected RepositoryNoSuchArtifactException(SerializationInfo info, StreamingContext context) : base(info, context)
        { }
    }

    [Serializable]
    public class RepositoryStorageException : RepositoryException
    {
        public RepositoryStorageException(StorageException reason)
            : base(reason.Message, reason)
        { }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        protected RepositoryStorageException(SerializationInfo info, StreamingContext context) : base(info, context)
        { }

        /// <summary>
        /// The public constructor always stores a StorageException as inner exception, which is
        /// what this cast relies on.
        /// </summary>
        public StorageException Reason => (StorageException)InnerException;
    }

    [Serializable]
    public class RepositoryRemoteException : RepositoryException
    {
        public RepositoryRemoteException(HttpRequestException reason)
            : base(reason.Message, reason)
        { }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        protected RepositoryRemoteException(SerializationInfo info, StreamingContext context) : base(info, context)
        { }

        /// <summary>
        /// Same pattern: the constructor stores the HttpRequestException as inner exception for
        /// this cast to return.
        /// </summary>
        public HttpRequestException Reason => (HttpRequestException)InnerException;
    }

    [Serializable]
    public class RepositoryMetadataException : RepositoryException
    {
        public RepositoryMetadataException(String message, Exception innerException)
            : base(message, innerException)
        { }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        protected RepositoryMetadataException(SerializationInfo info, StreamingContext context) : base(info, context)
        { }
    }

    [Serializable]
    public class RepositoryContentException : RepositoryException
    {
        public RepositoryContentException(String message, Exception innerException)
            : base(message, innerException)
        { }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        protected RepositoryContentException(SerializationInfo info, StreamingContext context) : base(info, context)
        { }
    }
}
