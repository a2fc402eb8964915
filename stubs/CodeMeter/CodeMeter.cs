// Stand-in for the dongle vendor's .NET API (CodeMeter): the data types of a box entry (a licence on a
// dongle or soft container) and of its entry data. No dongle is reached from here; these types only carry data.
using System;

namespace CodeMeter
{
    [Flags]
    public enum CmPios : uint { UnitCounter = 0x1, FeatureMap = 0x2, ActivationTime = 0x4, ExpirationTime = 0x8 }

    public enum CmDataCtrl : uint { BinaryData = 0x20, BinaryProtected = 0x40, Text = 0x400, UsagePeriod = 0x800 }

    public struct CmTime
    {
        public uint Year, Month, Day, Hours, Minutes, Seconds;
    }

    public class CmBoxEntry
    {
        public uint FirmCode;
        public uint ProductCode;
        public string FirmItemText;
        /// <summary>Which optional fields are set (CmPios bits).</summary>
        public uint SetPios;
        public uint UnitCounter;
        public uint FeatureMap;
        public CmTime ActivationTime;
        public CmTime ExpirationTime;
    }

    public class CmEntryData
    {
        public CmDataCtrl Ctrl;
        public uint DataLen;
        public byte[] Data;
    }

    public class CmUsagePeriod
    {
        /// <summary>The period in seconds.</summary>
        public uint Period;

        /// <summary>Reads the period from usage-period entry data: a little-endian count of seconds.</summary>
        public void ReadFrom(CmEntryData data) => Period = BitConverter.ToUInt32(data.Data, 0);
    }
}

namespace CodeMeter
{
    /// <summary>Access to the CodeMeter runtime of this computer. No runtime and no dongle is here:
    /// no box entry is ever found.</summary>
    public static class CmAccess
    {
        /// <summary>The entries of that firm code and product code on every dongle and soft container found.</summary>
        public static CmBoxEntry[] GetBoxEntries(uint nFirmCode, uint nProductCode) => new CmBoxEntry[0];

        /// <summary>The entry data of a found entry.</summary>
        public static CmEntryData[] GetEntryData(CmBoxEntry entry) => throw new ArgumentException("The entry is on no dongle.", nameof(entry));
    }
}
