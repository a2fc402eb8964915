// Stand-in for the IDE host framework: the object manager's exceptions.
using System;

namespace PELTELOR.ElreVia.Core.Objects
{
    public class ObjectManagerException : Exception
    {
        public ObjectManagerException(string stMessage) : base(stMessage) { }
        public ObjectManagerException(string stMessage, Exception inner) : base(stMessage, inner) { }
    }

    public class InvalidProjectHandleException : ObjectManagerException
    {
        public InvalidProjectHandleException(int nProjectHandle) : base($"Invalid project handle {nProjectHandle}.") { ProjectHandle = nProjectHandle; }
        public int ProjectHandle { get; }
    }

    public class InvalidObjectGuidException : ObjectManagerException
    {
        public InvalidObjectGuidException(int nProjectHandle, Guid objectGuid) : base($"Invalid object {objectGuid} in project {nProjectHandle}.") { ObjectGuid = objectGuid; }
        public Guid ObjectGuid { get; }
    }

    public class ObjectReadOnlyException : ObjectManagerException
    {
        public ObjectReadOnlyException(int nProjectHandle, Guid objectGuid, string stFullName) : base($"The object '{stFullName}' is read-only.") { }
    }

    public class ObjectAlreadyInUseException : ObjectManagerException
    {
        public ObjectAlreadyInUseException(int nProjectHandle, Guid objectGuid, string stFullName) : base($"The object '{stFullName}' is already being modified.") { }
    }

    public class ObjectNameNotUniqueException : ObjectManagerException
    {
        public ObjectNameNotUniqueException(int nProjectHandle, Guid objectGuid, string stName) : base($"The name '{stName}' is not unique.") { }
    }

    public class ObjectNameNotUniqueException2 : ObjectNameNotUniqueException
    {
        public ObjectNameNotUniqueException2(int nProjectHandle, Guid objectGuid, Guid conflictingObjectGuid, string stName) : base(nProjectHandle, objectGuid, stName) { ConflictingObjectGuid = conflictingObjectGuid; }
        public Guid ConflictingObjectGuid { get; }
    }

    public class ObjectNameInvalidException : ObjectManagerException
    {
        public ObjectNameInvalidException(int nProjectHandle, Guid objectGuid, string stName) : base($"The name '{stName}' is invalid.") { }
        public ObjectNameInvalidException(int nProjectHandle, Guid objectGuid, string stName, string stMessage) : base(stMessage) { }
    }

    public class ObjectSaveException : ObjectManagerException
    {
        public ObjectSaveException(int nProjectHandle, Guid objectGuid, string stMessage, string stFullName) : base($"The object '{stFullName}' could not be saved: {stMessage}") { }
    }

    public class MoveObjectConstraintException : ObjectManagerException
    {
        public MoveObjectConstraintException(int nProjectHandle, Guid objectGuid, Guid oldParentObjectGuid, Guid newParentObjectGuid, string stFullName, string stOldParentFullName, string stNewParentFullName)
            : base($"The object '{stFullName}' cannot be moved from '{stOldParentFullName}' to '{stNewParentFullName}'.") { }
    }

    public class AddObjectConstraintException : ObjectManagerException
    {
        public AddObjectConstraintException(int nProjectHandle, string stName, Guid parentObjectGuid, string stParentFullName) : base($"The object '{stName}' cannot be added below '{stParentFullName}'.") { }
    }

    public class DeleteObjectConstraintException : ObjectManagerException
    {
        public DeleteObjectConstraintException(int nProjectHandle, Guid objectGuid, string stName, string stParentFullName) : base($"The object '{stName}' cannot be removed from '{stParentFullName}'.") { }
    }

    public class ChildObjectIsAncestorException : ObjectManagerException
    {
        public ChildObjectIsAncestorException(int nProjectHandle, Guid objectGuid, string stFullName) : base($"The object '{stFullName}' cannot be moved below its own child.") { }
    }

    public class AuxiliaryFileException : ObjectManagerException
    {
        public AuxiliaryFileException() : base("Auxiliary file error.") { }
        public AuxiliaryFileException(Exception inner) : base(inner.Message, inner) { }
    }

    public class CancelledByUserException : ObjectManagerException
    {
        public CancelledByUserException() : base("Cancelled by the user.") { }
    }

    public class ProjectLoadException : ObjectManagerException
    {
        public ProjectLoadException(string stMessage) : base(stMessage) { }
    }

    public class ProjectIntegrityException : ProjectLoadException
    {
        public ProjectIntegrityException(string stStreamName) : base($"The project '{stStreamName}' failed its integrity check.") { }
    }

    public class WrongEncryptionPasswordException : ProjectLoadException
    {
        public WrongEncryptionPasswordException(string stStreamName) : base($"Wrong password for '{stStreamName}'.") { }
    }

    public class DongleRequiredException : ProjectLoadException
    {
        public DongleRequiredException(string stStreamName, object dongleEncryption) : base($"The project '{stStreamName}' needs its dongle.") { DongleEncryption = dongleEncryption; }
        public object DongleEncryption { get; }
    }

    public class ProjectConversionFailedException : ObjectManagerException
    {
        public ProjectConversionFailedException(Exception inner) : base(inner.Message, inner) { }
        public ProjectConversionFailedException(bool bWrongPassword) : base(bWrongPassword ? "Wrong password." : "The project could not be converted.") { WrongPassword = bWrongPassword; }
        public bool WrongPassword { get; }
    }

    public class TypeNotSerializableException : Exception
    {
        public TypeNotSerializableException(Guid typeGuid) : base($"The type {typeGuid} cannot be serialized.") { TypeGuid = typeGuid; }
        public Guid TypeGuid { get; }
    }
}
