/*
 * Stores everything RemoveSVNodeAction needs to add a removed object back: its GUID, parent
 * information, a swapped-out copy of the object, its properties, name, index and a folder flag.
 * The entry owns the SwappedObject and releases it in Dispose, after which GetSwappedObjects
 * yields nothing.
 */
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core;

namespace PELTELOR.ElreVia.ObjectManager
{
	internal class RemoveObjectActionEntry : System.IDisposable
	{
		Guid _objectGuid;
		ParentInfo _parentInfo;
		SwappedObject _object;
		IObjectProperty[] _properties;
		string _stName;
		int _nIndex;
		bool _isFolder;

		public RemoveObjectActionEntry(Guid objectGuid, ParentInfo parentInfo, SwappedObject obj, IObjectProperty[] properties, string stName, int nIndex, bool isFolder) 
		{
			if (parentInfo == null)
				throw new ArgumentNullException("parentInfo");
			_objectGuid = objectGuid;
			_parentInfo = parentInfo;
			// Stored as passed; the caller hands over an already wrapped object, and from here on
			// this entry disposes it.
			_object = obj;
			_properties = properties;
			_stName = stName;
			_nIndex = nIndex;
			_isFolder = isFolder;
		}

		public Guid ObjectGuid
		{
			get
			{
				return _objectGuid;
			}
		}

		public ParentInfo ParentInfo
		{
			get
			{
				return _parentInfo;
			}
		}

		public SwappedObject Object
		{
			get
			{
				return _object;
			}
		}

		public IObjectProperty[] Properties
		{
			get
			{
				return _properties;
			}
		}

		public string Name
		{
			get
			{
				return _stName;
			}
		}

		public int Index
		{
			get
			{
				return _nIndex;
			}
		}

		public bool IsFolder
		{
			get
			{
				return _isFolder;
			}
		}

        #region IDisposable Members

        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Yields the stored object copy only while it has not been disposed.
        /// </summary>
        internal IEnumerable<SwappedObject> GetSwappedObjects()
        {
            if (_object != null)
                yield return _object;
        }

        public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

        /// <summary>
        /// disposedValue makes repeated calls harmless; the object copy is released only on an
        /// explicit Dispose, not when disposing is false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
					if (_object != null)
					{
						_object.Dispose();
						_object = null;
					}
                }

                this.disposedValue = true;
            }
        }

        #endregion
    }

}
