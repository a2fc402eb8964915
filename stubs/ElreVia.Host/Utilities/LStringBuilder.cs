// Stand-in for the IDE host framework: the utility string builder.
namespace PELTELOR.ElreVia.Utilities
{
    public class LStringBuilder
    {
        readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder();

        public LStringBuilder AppendFormat(string stFormat, params object[] args) { _sb.AppendFormat(stFormat, args); return this; }

        public override string ToString() => _sb.ToString();
    }
}
