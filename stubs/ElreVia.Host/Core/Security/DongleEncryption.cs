// Stand-in for the dongle (CodeMeter) project encryption. No dongle can be reached here: the secret data
// that a dongle would give is never there, so dongle-encrypted projects cannot be opened or saved.
using System;
using System.IO;

namespace PELTELOR.ElreVia.Core.Security
{
    public interface IDongleEncryption : ICloneable
    {
        int FirmCode { get; set; }
        int ProductCode { get; set; }
    }

    public class DongleEncryption : IDongleEncryption
    {
        public int FirmCode { get; set; }
        public int ProductCode { get; set; }

        /// <summary>The key material from the dongle; null because no dongle is attached.</summary>
        public byte[] SecretData => null;

        public void Read(Stream stream)
        {
            var reader = new BinaryReader(stream);
            FirmCode = reader.ReadInt32();
            ProductCode = reader.ReadInt32();
        }

        public void Write(Stream stream)
        {
            var writer = new BinaryWriter(stream);
            writer.Write(FirmCode);
            writer.Write(ProductCode);
            writer.Flush();
        }

        public object Clone() => MemberwiseClone();
    }
}
