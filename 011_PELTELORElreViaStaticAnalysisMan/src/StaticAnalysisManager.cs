/*
 * Defines the metric contracts and the four built-in text metrics, and computes them for a
 * project. Each StandardMetric wraps a function of a POU's declaration and implementation text.
 * Calculate runs that function, then LimitChanged sets InLimits from the current optional limits.
 * StaticAnalysisManager.Calculate walks the signatures of the project's precompile set, reads each
 * POU's texts and stores one result per shown metric, keyed by signature and metric GUID. Code
 * blanks string literals and comments first, so keywords and semicolons inside them are not
 * counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.StaticAnalysisManager
{
    public interface IMetricResult
    {
        float Value { get; }
        /// <summary>False when the value breaks the metric's limits.</summary>
        bool InLimits { get; set; }
    }

    public interface IStandardMetric
    {
        Guid MetricGuid { get; }
        string Name { get; }
        /// <summary>The column header; the full name is the header's tooltip.</summary>
        string ShortName { get; }
        bool Shown { get; set; }
        /// <summary>
        /// Both getters write the limit into the ref only when it is set and return whether it is;
        /// otherwise the caller's value stays as it was.
        /// </summary>
        bool GetLowerLimit(ref float limit);
        bool GetUpperLimit(ref float limit);
        void SetLimits(float? lower, float? upper);
        IMetricResult Calculate(string stDeclaration, string stImplementation);
        /// <summary>Checks the result against the metric's current limits.</summary>
        void LimitChanged(IMetricResult result);
    }

    internal class MetricResult : IMetricResult
    {
        public MetricResult(float value) { Value = value; }
        public float Value { get; }
        public bool InLimits { get; set; } = true;
        /// <summary>
        /// Formatted with at most two decimals: 33.3333 becomes 33.33 and 5 becomes 5. The table
        /// shows this text, and the Kiviat diagram parses it back.
        /// </summary>
        public override string ToString() => Value.ToString("0.##");
    }

    /// <summary>A metric computed from a POU's declaration and implementation text.</summary>
    internal class StandardMetric : IStandardMetric
    {
        readonly Func<string, string, float> _calculate;
        float? _lower, _upper;

        public StandardMetric(string stGuid, string stName, string stShortName, float? lower, float? upper, Func<string, string, float> calculate)
        {
            MetricGuid = new Guid(stGuid);
            Name = stName;
            ShortName = stShortName;
            _lower = lower;
            _upper = upper;
            _calculate = calculate;
        }

        public Guid MetricGuid { get; }
        public string Name { get; }
        public string ShortName { get; }
        public bool Shown { get; set; } = true;

        public bool GetLowerLimit(ref float limit) { if (_lower.HasValue) limit = _lower.Value; return _lower.HasValue; }
        public bool GetUpperLimit(ref float limit) { if (_upper.HasValue) limit = _upper.Value; return _upper.HasValue; }
        /// <summary>
        /// Null clears a limit. Results computed earlier keep their InLimits until LimitChanged is
        /// run on them.
        /// </summary>
        public void SetLimits(float? lower, float? upper) { _lower = lower; _upper = upper; }

        public IMetricResult Calculate(string stDeclaration, string stImplementation)
        {
            // Null texts are treated as empty.
            var result = new MetricResult(_calculate(stDeclaration ?? string.Empty, stImplementation ?? string.Empty));
            LimitChanged(result);
            return result;
        }

        /// <summary>
        /// A value equal to a limit passes. With limits 0 and 10, 10 is in limits and 10.5 is not;
        /// an unset limit never fails.
        /// </summary>
        public void LimitChanged(IMetricResult result) =>
            result.InLimits = !(_lower.HasValue && result.Value < _lower.Value) && !(_upper.HasValue && result.Value > _upper.Value);
    }

    /// <summary>The standard metrics and their calculation over the POUs of a project.</summary>
    internal class StaticAnalysisManager
    {
        /// <summary>
        /// Matches (* … *) block comments across lines, shortest match first, and // comments up to
        /// the line end.
        /// </summary>
        static readonly Regex s_comments = new Regex(@"\(\*.*?\*\)|//[^\n]*", RegexOptions.Singleline);
        static readonly Regex s_strings = new Regex(@"'[^']*'");

        /// <summary>
        /// Literals are emptied to '' first, so a (* or // inside a string does not start a
        /// comment. Each comment then becomes one space, keeping the words on either side apart.
        /// </summary>
        static string Code(string stText) => s_comments.Replace(s_strings.Replace(stText, "''"), " ");

        /// <summary>
        /// The list order is the column order among the shown metrics. McCabe counts 1 plus each
        /// IF, ELSIF, FOR, WHILE, REPEAT and CASE. VAR counts, in each VAR… block, every
        /// comma-separated name before a colon that is not :=, skipping an AT address.
        /// </summary>
        internal List<IStandardMetric> Metrics { get; } = new List<IStandardMetric>
        {
            // Each ";" ends a statement; IF, CASE and the loops count once more for the whole statement.
            new StandardMetric("{1E3A5C7E-9B1D-4F3A-8C5E-7A9C1E3B5D01}", Strings.MetricStatements, "NOS", 0, 100, (d, i) =>
            {
                var stCode = Code(i);
                // Example: "IF a THEN b := 1; END_IF;" gives 2 semicolons plus 1 keyword, 3.
                // END_IF does not match, because _ is a word character and blocks the word
                // boundary.
                return stCode.Count(c => c == ';') + Regex.Matches(stCode, @"\b(IF|CASE|FOR|WHILE|REPEAT)\b", RegexOptions.IgnoreCase).Count;
            }),
            new StandardMetric("{2F4B6D8F-0C2E-4A4B-9D6F-8B0D2F4C6E02}", Strings.MetricComments, "COM%", 10, 100, (d, i) =>
            {
                // Works on the raw text with comments kept. It gives the share of characters
                // inside comments as a percentage, and 0 for a POU with no text.
                var stAll = d + i;
                return stAll.Length == 0 ? 0 : 100f * s_comments.Matches(stAll).Cast<Match>().Sum(m => m.Length) / stAll.Length;
            }),
            new StandardMetric("{3A5C7E9A-1D3F-4B5C-8E7A-9C1E3A5D7F03}", Strings.MetricMcCabe, "McC", 0, 10, (d, i) =>
                1 + Regex.Matches(Code(i), @"\b(IF|ELSIF|FOR|WHILE|REPEAT|CASE)\b", RegexOptions.IgnoreCase).Count),
            new StandardMetric("{4B6D8FAB-2E4A-4C6D-9F8B-0D2F4B6E8A04}", Strings.MetricVariables, "VAR", 0, 50, (d, i) =>
                Regex.Matches(Code(d), @"\bVAR\w*\b(.*?)\bEND_VAR\b", RegexOptions.Singleline | RegexOptions.IgnoreCase).Cast<Match>()
                    .Sum(m => Regex.Matches(m.Groups[1].Value, @"([\w\s,]+?)\s*(AT\s+%\S+\s*)?:(?!=)").Cast<Match>().Sum(v => v.Groups[1].Value.Split(',').Length))),
        };

        /// <summary>
        /// Null for a GUID no metric has.
        /// </summary>
        internal IStandardMetric GetMetric(Guid metricGuid) => Metrics.FirstOrDefault(m => m.MetricGuid == metricGuid);

        /// <summary>The results of the shown metrics for every POU of the project; empty for a project without POUs.</summary>
        internal Dictionary<ISignature, Dictionary<Guid, IMetricResult>> Calculate(int nProjectHandle)
        {
            var results = new Dictionary<ISignature, Dictionary<Guid, IMetricResult>>();
            // A project without objects gives an empty result. Otherwise the first object only
            // serves to get the precompile set, whose signatures drive the loop.
            var objects = APEnvironment.ObjectMgr.GetAllObjects(nProjectHandle);
            if (objects.Length == 0)
                return results;
            var preCompileSet = APEnvironment.LMServiceProvider.PreCompileService.GetPreCompileSet(objects[0]);
            foreach (var signature in preCompileSet.AllSignatures)
            {
                var provider = (ILanguageModelTextProvider)APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, signature.ObjectGuid).Object;
                // Only metrics shown at this moment get a key in the row dictionary.
                results[signature] = Metrics.Where(m => m.Shown).ToDictionary(m => m.MetricGuid, m => m.Calculate(provider.DeclarationText, provider.ImplementationText));
            }
            return results;
        }
    }

    internal class Scope : IScope
    {
        /// <summary>
        /// Carries nothing but the project handle.
        /// </summary>
        public Scope(int nProjectHandle) { ProjectHandle = nProjectHandle; }
        public int ProjectHandle { get; }
    }
}
