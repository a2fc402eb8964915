/*
 * Parses the option-style batch arguments of the add commands into a list of library and
 * placeholder entries. Options come in option-value pairs. --library and --placeholder each start
 * a new entry, and the other options attach to the entry started most recently. A null result
 * tells the caller that the arguments use the older format.
 */
namespace PELTELOR.ElreVia.LibManEditor.AddManagedLibrary
{
    using System.Collections.Generic;
    using System.Linq;
    using PELTELOR.ElreVia.Core.Commands;

    /// <summary>
    /// One entry of the new batch format of the add commands: "--library &lt;name&gt; [--namespace &lt;ns&gt;]" or
    /// "--placeholder &lt;name&gt; [--defaultresolution &lt;library&gt;] [--namespace &lt;ns&gt;] [--redirection &lt;library&gt;]".
    /// </summary>
    public abstract class AbstractAddInfo
    {
        /// <summary>
        /// Set by a --namespace option that follows the entry; null when none was given.
        /// </summary>
        public string Namespace { get; private set; }

        /// <summary>
        /// The entries of the new format; null when the arguments are in the old format (no "--" option).
        /// </summary>
        public static IEnumerable<AbstractAddInfo> ParseBatchArgumentsList(string[] batchCommand, string[] arguments)
        {
            if (arguments.Length == 0)
            {
                throw new BatchTooFewArgumentsException(batchCommand, 0, 1);
            }
            // A single argument beginning with "--" anywhere switches the whole list to the new
            // format.
            if (!arguments.Any(a => a.StartsWith("--")))
            {
                return null;
            }
            List<AbstractAddInfo> infos = new List<AbstractAddInfo>();
            // Steps two at a time, so every option must be followed by its value; option names
            // match regardless of case, and values are kept as given.
            for (int i = 0; i < arguments.Length; i += 2)
            {
                string stOption = arguments[i].ToLowerInvariant();
                // Example: "--library A --namespace" fails at the last option because no value
                // follows it, and "--library --x" fails because the value itself starts with "--".
                if (i + 1 >= arguments.Length || arguments[i + 1].StartsWith("--"))
                {
                    throw new BatchInvalidArgumentException(batchCommand, arguments[i], string.Format(Strings.MissingArgumentValue, arguments[i]));
                }
                string stValue = arguments[i + 1];
                AbstractAddInfo last = infos.LastOrDefault();
                if (stOption == "--library")
                {
                    infos.Add(new AddLibraryInfo { Library = stValue });
                }
                else if (stOption == "--placeholder")
                {
                    infos.Add(new AddPlaceholderInfo { Placeholder = stValue });
                }
                else if (stOption == "--namespace" && last != null)
                {
                    // A repeated --namespace for the same entry overwrites the earlier value.
                    last.Namespace = stValue;
                }
                else if (stOption == "--defaultresolution" && last is AddPlaceholderInfo)
                {
                    ((AddPlaceholderInfo)last).DefaultResolution = stValue;
                }
                else if (stOption == "--redirection" && last is AddPlaceholderInfo)
                {
                    ((AddPlaceholderInfo)last).Redirection = stValue;
                }
                else
                {
                    // Reached by an unknown option, by --namespace before any entry, and by
                    // --defaultresolution or --redirection when the latest entry is a library.
                    throw new BatchInvalidArgumentException(batchCommand, arguments[i], string.Format(Strings.UnknownArgument, arguments[i]));
                }
            }
            return infos;
        }
    }

    public class AddLibraryInfo : AbstractAddInfo
    {
        public string Library { get; internal set; }
    }

    public class AddPlaceholderInfo : AbstractAddInfo
    {
        public string Placeholder { get; internal set; }
        public string DefaultResolution { get; internal set; }
        public string Redirection { get; internal set; }
    }
}
