using System;
using System.Drawing;
using System.Text.RegularExpressions;

namespace PELTELOR.ElreVia.AutoDeclare
{
    internal static class Common
    {
        internal static Icon GetIcon(string stName) =>
            APEnvironment.Engine.ResourceManager.GetIcon(typeof(Common), "PELTELOR.ElreVia.AutoDeclare.Resources." + stName + ".ico");

        /// <summary>The top object above that object (its application), or the object itself at the top.</summary>
        internal static Guid GetApplicationGuid(int nProjectHandle, Guid objectGuid)
        {
            var stub = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, objectGuid);
            while (stub.ParentObjectGuid != Guid.Empty)
                stub = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, stub.ParentObjectGuid);
            return stub.ObjectGuid;
        }

        /// <summary>The type of the literal assigned to the variable in that line ("x := 1.5" gives REAL); BOOL when none is.</summary>
        internal static string GuessType(string stLine, string stName)
        {
            var m = Regex.Match(stLine, @"\b" + Regex.Escape(stName) + @"\s*:=\s*([^;]+?)\s*(;|$)", RegexOptions.IgnoreCase);
            var stValue = m.Success ? m.Groups[1].Value : string.Empty;
            if (Regex.IsMatch(stValue, @"^[+-]?\d+\.\d+([eE][+-]?\d+)?$")) return "REAL";
            if (Regex.IsMatch(stValue, @"^[+-]?\d+$")) return "INT";
            if (Regex.IsMatch(stValue, @"^(T|TIME)#", RegexOptions.IgnoreCase)) return "TIME";
            if (stValue.StartsWith("'")) return "STRING";
            return "BOOL";
        }
    }
}
