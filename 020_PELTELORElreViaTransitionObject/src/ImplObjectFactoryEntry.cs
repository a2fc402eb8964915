/*
 * Wraps an implementation object factory as a combo-box item. ToString supplies the shown text,
 * TypeGuidString the key that is stored in the options and in batch arguments, and FindLanguage
 * maps such a key back to an item index.
 */
using System;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.ImplementationObject;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.TransitionObject
{
	/// <summary>
	/// A Item for the combobox
	/// </summary>
	class ImplObjectFactoryEntry
	{
		readonly IImplementationObjectFactory _factory;

		public ImplObjectFactoryEntry(IImplementationObjectFactory factory)
		{
			this._factory = factory;
		}

		public IImplementationObjectFactory Factory
		{
			get { return _factory; }
		}

		public override string ToString()
		{
			return _factory.Name;
		}

        public string TypeGuidString
        {
            // Reads the runtime factory type; a type without a TypeGuid attribute gives the string
            // form of Guid.Empty.
            get { return TypeGuid(_factory.GetType()).ToString(); }
        }
		
		internal static int FindLanguage(ComboBox combo, string stLanguageGuid)
		{
			// Returns -1 for a null key, an empty list or no match. The comparison is exact string
			// equality, so the key must be in Guid.ToString() format.
			if(stLanguageGuid != null && combo.Items.Count > 0)
			{
				for(int i=0; i<combo.Items.Count; i++)
				{
					ImplObjectFactoryEntry e = combo.Items[i] as ImplObjectFactoryEntry;
					if(e != null && e.TypeGuidString == stLanguageGuid)
						return i;
				}
			}
			return -1;
		}

        public static Guid TypeGuid(Type type)
        {
            // Only attributes declared on the type itself count, not inherited ones; the first is
            // used.
            TypeGuidAttribute[] attributes = type.GetCustomAttributes(typeof(TypeGuidAttribute), false) as TypeGuidAttribute[];
            if (attributes != null && attributes.Length != 0)
                return attributes[0].Guid;
            return Guid.Empty;
        }
	}
}
