using System;
using PELTELOR.ElreVia.ApplicationObject;

namespace PELTELOR.ElreVia.LibManObject
{
	public partial class LibManObject
	{
		/// <summary>The objects whose language model depends on this library manager's: its parent application.</summary>
		private Guid[] ObjectsToUpdate =>
			_metaObject != null && _metaObject.ParentObjectGuid != Guid.Empty
			&& typeof(IApplicationObject).IsAssignableFrom(APEnvironment.ObjectMgr.GetMetaObjectStub(_metaObject.ProjectHandle, _metaObject.ParentObjectGuid)?.ObjectType)
				? new[] { _metaObject.ParentObjectGuid } : new Guid[0];
	}
}
