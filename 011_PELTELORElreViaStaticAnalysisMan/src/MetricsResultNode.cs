using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.StaticAnalysisManager
{
    /// <summary>One row: a POU and its metric results, one column per shown metric.</summary>
    public class MetricsResultNode : ITreeTableNode
    {
        readonly MetricsModel _model;
        readonly Dictionary<Guid, IMetricResult> _results;

        public MetricsResultNode(MetricsModel model, ISignature signature, Dictionary<Guid, IMetricResult> results)
        {
            _model = model;
            Signature = signature;
            _results = results;
        }

        public ISignature Signature { get; }

        IMetricResult GetResult(int nColumnIndex)
        {
            var metric = _model.GetMetric(nColumnIndex);
            return metric != null && _results.TryGetValue(metric.MetricGuid, out var result) ? result : null;
        }

        /// <summary>Column 0: the POU's name; the others: the result as text, empty where there is none.</summary>
        public object GetValue(int nColumnIndex) =>
            nColumnIndex == 0 ? (object)new IconLabelTreeTableViewCellData(null, Signature.OrgName) : GetResult(nColumnIndex)?.ToString() ?? string.Empty;

        /// <summary>False when the column's result breaks its metric's limits.</summary>
        public bool CheckLimits(int nColumnIndex) => GetResult(nColumnIndex)?.InLimits ?? true;

        public int ChildCount => 0;
        public bool HasChildren => false;
        public ITreeTableNode Parent => null;
        public ITreeTableNode GetChild(int nIndex) => throw new ArgumentOutOfRangeException(nameof(nIndex));
        public int GetIndex(ITreeTableNode node) => -1;
        public bool IsEditable(int nColumnIndex) => false;
        public void SetValue(int nColumnIndex, object value) => throw new InvalidOperationException();
        public void SwapChildren(int nIndex1, int nIndex2) => throw new InvalidOperationException();
    }
}
