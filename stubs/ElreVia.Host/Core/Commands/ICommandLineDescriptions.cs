// Stand-in for the IDE host framework: descriptions of the command-line switches and options a component accepts.
namespace PELTELOR.ElreVia.Core.Commands
{
    public interface ICommandLineSwitchDescription
    {
        string CmdName { get; }
        string CmdDescription { get; }
    }

    public interface ICommandLineOptionDescription
    {
        bool Unique { get; }
        string CmdName { get; }
        string CmdDescription { get; }
        bool Mandatory { get; }
        string AliasFor { get; }
        string DefaultValue { get; }
        /// <summary>Throws when the value is not valid.</summary>
        void Check(string value);
    }
}
