// Stand-in for the IDE host framework: the pre-compiled signatures of the primary project.
using System.Linq;

namespace PELTELOR.ElreVia.Core.LanguageModel
{
    partial class HostLMServiceProvider
    {
        public ISignature2[] AllPrecompiledSignatures(bool bIncludeLibraries, bool bIncludeHidden)
        {
            var primary = SystemInstances.Engine?.Projects.PrimaryProject;
            return primary == null ? new ISignature2[0] : new PreCompileSet(primary.Handle).AllSignatures.OfType<ISignature2>().ToArray();
        }
    }
}
