using System.Resources;
using System.Drawing;

using PELTELOR.ElreVia.Core;

namespace PELTELOR.ElreVia.TransitionObject
{
	/// <summary>
	/// Zugriff auf Ressourcen
	/// </summary>
	internal abstract class Strings
	{
		/// <summary>
		/// Ermittelt einen lokalisierten Text
		/// </summary>
		/// <param name="id">Der Schl?ssel des Strings</param>
		/// <returns>Der lokalisierte Text</returns>
		public static string GetString(string id)
		{
			// Keyed by typeof(Strings), so texts resolve against this assembly's resources.
			return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), id);
		}
		/// <summary>
		/// Ermittelt ein eingebundenes Icon
		/// </summary>
		/// <param name="id">Der Schl?ssel des Icons</param>
		/// <returns>Das Icon</returns>
		public static Icon GetIcon(string id)
		{
			// id is a file name under the resource prefix, so "TransitionSmall.ico" becomes
			// "PELTELOR.ElreVia.TransitionObject.Resources.TransitionSmall.ico".
			return APEnvironment.Engine.ResourceManager.GetIcon(typeof(Strings), "PELTELOR.ElreVia.TransitionObject.Resources."+id);
		}
	}
}
