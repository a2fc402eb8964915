/*
 * Lets the object framework create library manager objects: each Create call returns a new
 * LibManObject.
 */
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.LibManObject
{
	/// <summary>The object factory of library managers.</summary>
	[TypeGuid("{0D8EDE18-D6B2-4ca1-B541-41D7623886A8}")]
	public class LibManObjectFactory : IObjectFactory
	{
		public IObject Create() => new LibManObject();
	}
}
