// Stand-in for the IDE host framework: the utility string builder.
namespace PELTELOR.ElreVia.Utilities
{
    public class LStringBuilder
    {
        readonly System.Text.StringBuilder _sb;

        public LStringBuilder() : this(16) { }
        public LStringBuilder(int capacity) { _sb = new System.Text.StringBuilder(capacity); }
        public LStringBuilder Append(char ch) { _sb.Append(ch); return this; }
        public LStringBuilder Append(string st) { _sb.Append(st); return this; }
        public LStringBuilder AppendLine(string st) { _sb.AppendLine(st); return this; }

        public LStringBuilder AppendFormat(string stFormat, params object[] args) { _sb.AppendFormat(stFormat, args); return this; }

        public override string ToString() => _sb.ToString();
    }
}
