/*
 * Holds the shared state of one Analyze run. It keeps a FIFO queue of paths still to read, the
 * full names of queued references, the analyzed assemblies keyed by full name, and the failed
 * dependencies. AssemblyAnalyzer queues and dequeues through it and reports rule problems via
 * LogReferenceCheckProblem, whose log level depends on DisableReferenceChecks.
 */
using System.Reflection;

using Microsoft.Extensions.Logging;

namespace ELREVIA.APPlugInAnalyzer.Internal
{
    internal class AssemblyAnalyzerContext
    {
        private readonly Queue<(string path, string name)> _pendingAssemblies = new();
        /// <summary>
        /// Mirrors the named queue entries so a pending check by full name needs no queue scan; an
        /// entry queued with a null name is tracked only by its path.
        /// </summary>
        private readonly HashSet<string>                   _pendingAssemblyNames = new();
        private readonly Dictionary<string, _AssemblyInfo> _doneAssemblies = new();
        
        public Dictionary<string, string> FailedDependencies { get; } = new();

        /// <summary>
        /// Dependencies that were not found in the search paths, but in the Global Assembly Cache
        /// </summary>
        public HashSet<string> FailedButFoundInGac { get; } = new();
        
        public AssemblyAnalyzerContext(string baseDir, bool includeTypeInfos, bool disableReferenceChecks, ILogger logger)
        {
            BaseDir = baseDir;
            IncludeTypeInfos = includeTypeInfos;
            DisableReferenceChecks = disableReferenceChecks;
            BaseTypeResolver = new BaseTypeResolver(logger);
            Logger = logger;
        }

        /// <summary>
        /// Path that contains the original assembly
        /// </summary>
        public string BaseDir { get; }
        
        /// <summary>
        /// Whether to include type information in the generated _AssemblyInfo
        /// </summary>
        public bool IncludeTypeInfos { get; }
        
        /// <summary>
        /// Whether to ignore reference checks (which is actually just logged out without failing the whole analysis)
        /// </summary>
        public bool DisableReferenceChecks { get; }

        public BaseTypeResolver BaseTypeResolver { get; }
        
        public ILogger Logger { get; }
        
        public void AddPendingAssembly(string path, string? name)
        {
            _pendingAssemblies.Enqueue((path, name));
            if (name != null)
            {
                _pendingAssemblyNames.Add(name);
            }
        }
        
        public bool HasPendingAssemblies => _pendingAssemblies.Any();
        
        public bool IsAssemblyPending(string fullName) => _pendingAssemblyNames.Contains(fullName);

        /// <summary>
        /// Queue.Dequeue throws on an empty queue, so callers test HasPendingAssemblies first.
        /// </summary>
        public string NextPendingAssemblyPath()
        {
            var (path, name) = _pendingAssemblies.Dequeue();
            if (name != null)
            {
                _pendingAssemblyNames.Remove(name);
            }
            return path;
        }
        
        /// <summary>
        /// Keyed by the computed full name, so a second assembly with the same identity replaces
        /// the first.
        /// </summary>
        public void MarkAssemblyAsDone(_AssemblyInfo assembly) => _doneAssemblies[assembly.GetFullName()] = assembly;

        public ICollection<_AssemblyInfo> DoneAssemblies => _doneAssemblies.Values;

        public bool IsAssemblyDoneByName(string fullName) => _doneAssemblies.ContainsKey(fullName);

        /// <summary>
        /// Linear, case-insensitive scan over the locations of all done assemblies.
        /// </summary>
        public bool IsAssemblyDoneByPath(string path) => _doneAssemblies.Values.Any(p => p.Location.Equals(path, StringComparison.InvariantCultureIgnoreCase));
        
        public void LogWarning(string message) => Logger.LogWarning(message);

        /// <summary>
        /// The problem is logged in both cases and does not stop the analysis here; the flag only
        /// turns an error into a warning.
        /// </summary>
        public void LogReferenceCheckProblem(string message)
        {
            if (DisableReferenceChecks)
            {
                Logger.LogWarning(message);
            }
            else
            {
                Logger.LogError(message);
            }
        }
    }
}
