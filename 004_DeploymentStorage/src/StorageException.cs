using System.Runtime.Serialization;

namespace Deployment.Storage;

/// <summary>
/// Generic storage exception.
/// </summary>
[Serializable]
public class StorageException : Exception
{
    /// <summary>
    /// ParamName names the argument that caused the failure, as with ArgumentException.
    /// </summary>
    public StorageException(string? paramName, string message, Exception? innerException) : base(message, innerException)
    {
        ParamName = paramName;
    }

    public StorageException(string message, Exception? innerException) : this(null, message, innerException)
    { }

    /// <summary>
    /// The serialization constructor does not restore ParamName, so it is null after
    /// deserialization.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    protected StorageException(SerializationInfo info, StreamingContext context) : base(info, context)
    { }

    /// <summary>
    /// Name of the invalid parameter.
    /// </summary>
    public string? ParamName { get; }
}

/// <summary>
/// Thrown when a key doest not exist in a storage.
/// </summary>
[Serializable]
public class StorageNoSuchKeyException : StorageException
{
    public StorageNoSuchKeyException(string paramName, string message, Exception? innerException = null)
        : base(paramName, message, innerException)
    { }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    protected StorageNoSuchKeyException(SerializationInfo info, StreamingContext context) : base(info, context)
    { }
}

/// <summary>
/// Thrown when a key contains invalid sequences.
/// </summary>
[Serializable]
public class StorageInvalidKeyException : StorageException
{
    public StorageInvalidKeyException(string paramName, string message, Exception? innerException = null)
        : base(paramName, message, innerException)
    { }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    protected StorageInvalidKeyException(SerializationInfo info, StreamingContext context) : base(info, context)
    { }
}
