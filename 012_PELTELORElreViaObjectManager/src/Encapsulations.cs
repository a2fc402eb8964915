/*
 * Delegate types for untyped instance getters and setters, and a parameterless function returning
 * T.
 */
using System;

namespace PELTELOR.ElreVia.ObjectManager
{
	internal delegate object GetterDelegate( object instance );
	internal delegate void SetterDelegate( object instance, object value );

	internal delegate T Func<T>();
}
