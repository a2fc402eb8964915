/*
 * Carries a project string and an installation together as one command argument.
 */
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.Interfaces
{
    public class OpenCommandParameter
    {
        public string Project { get; }
        public Installation Installation { get; }
    }
}
