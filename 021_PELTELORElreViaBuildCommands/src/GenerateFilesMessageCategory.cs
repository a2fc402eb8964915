namespace PELTELOR.ElreVia.BuildCommands
{
	using PELTELOR.ElreVia.Core.Messages;

	/// <summary>The message category of the runtime-system files generation.</summary>
	internal class GenerateFilesMessageCategory : IMessageCategory
	{
		public string Text
		{
			get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "GenerateFilesMessageCategory_Text"); }
		}
	}
}
