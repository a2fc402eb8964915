/*
 * Reads and writes the Language option below the HKLM option root, using two subkeys of the option
 * storage.
 */
using PELTELOR.ElreVia.Core.Options;

namespace PELTELOR.ElreVia.TransitionObject
{
	internal abstract class OptionsHelper
	{
		protected OptionsHelper () 
		{
		}
		
		public static string Language
		{
			// Reading tries the first subkey, then the POU subkey, and yields String.Empty when
			// neither holds a string value. Writing touches only the first subkey, so a set value
			// outranks the POU one on the next read.
			get { return (OptionKey.HasValue(LANGUAGE, typeof( string )) ? (string)OptionKey[LANGUAGE] : (OptionKeyPOU.HasValue(LANGUAGE, typeof( string ))? (string)OptionKeyPOU[LANGUAGE] : System.String.Empty )); }
			set { OptionKey[LANGUAGE] = value; }
		}
		
		private static IOptionKey OptionKey
		{
			// Fetched anew on each access, so CreateSubKey runs on every read and write.
			get { return APEnvironment.OptionStorage.GetRootKey(OptionRoot.HKLM).CreateSubKey( SUB_KEY ); }
		}
		
		private static IOptionKey OptionKeyPOU
		{
			get { return APEnvironment.OptionStorage.GetRootKey(OptionRoot.HKLM).CreateSubKey( SUB_KEY_POU ); }
		}
		
		private static readonly string LANGUAGE = "Language";
		private static readonly string SUB_KEY = "{F6CC06F4-26A7-4e7c-A7FF-D126289BD002}";
		private static readonly string SUB_KEY_POU = "{91F4EF55-61BF-4caf-982C-521337499789}";
	}
}
