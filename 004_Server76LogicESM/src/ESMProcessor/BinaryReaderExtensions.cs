using System.IO;
using System.Text;

namespace Server76.Logic.Services.ServiceClasses.ESMProcessor.Extensions
{
    public static class BinaryReaderExtensions
    {
        /// <summary>Fixed-length ASCII text, such as a four-character signature.</summary>
        public static string ReadString(this BinaryReader reader, int length)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(length));
        }

        public static string ReadSignature(this BinaryReader reader) => reader.ReadString(4);
    }
}
