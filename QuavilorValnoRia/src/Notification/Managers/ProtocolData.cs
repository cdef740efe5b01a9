/*
 * Reads and writes length-prefixed, encrypted JSON frames over binary readers and writers. Each
 * frame has a 4-byte total length, a 2-byte type, a 4-byte payload length and then the payload,
 * with integers in reversed BitConverter byte order. FromBuffer checks that enough bytes remain
 * before each read, then decrypts the payload into JsonString. ToBuffer encrypts the JSON and
 * writes the same layout.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Notification.Managers
{
    public class ProtocolData
    {
        private const short FixedTypeValue = 1;

        private const int TotalPacketLengthByteCount = 4;
        private const int ZeroOneByteCount = 2;
        private const int JsonLengthByteCount = 4;

        /// <summary>
        /// The header is 4 + 2 + 4 = 10 bytes, and the total length field counts it, so a 32-byte
        /// payload gives a total of 42.
        /// </summary>
        private const int HeaderByteCount = TotalPacketLengthByteCount + ZeroOneByteCount + JsonLengthByteCount;
        private const int MinimumDataByteCount = 2;

        public string JsonString { get; private set; }

        public async Task<bool> FromBuffer(BinaryReader binaryReader)
        {
            LogManager.Instance.WriteMessage("==================================================================================");
            LogManager.Instance.WriteMessage("# FromBuffer");

            // Each remaining-bytes check comes before the read it guards, so a short buffer
            // returns false instead of reading a partial field.
            if (IsParsingFailed(binaryReader, TotalPacketLengthByteCount)) return false;
            int totalLength = GetLengthFromBytes(binaryReader, TotalPacketLengthByteCount);
            LogManager.Instance.WriteMessage("  └ Total Length: " + totalLength);
            if (IsParsingFailed(binaryReader, MinimumDataByteCount)) return false;
            
            // The type is read only to log it; any value is accepted.
            ReadType(binaryReader);
            if (IsParsingFailed(binaryReader, ZeroOneByteCount + JsonLengthByteCount)) return false;

            int jsonLength = GetLengthFromBytes(binaryReader, JsonLengthByteCount);
            LogManager.Instance.WriteMessage("  └ Json Length: " + jsonLength);
            // The long cast keeps the subtraction from overflowing when totalLength is near
            // int.MinValue. For example, a total of 42 and a JSON length of 32 pass, while 42 and
            // 30 are rejected.
            if (jsonLength < 0 || (long)totalLength - HeaderByteCount != jsonLength)
            {
                LogManager.Instance.WriteMessage("Parsing failed, Invalid Length: " + totalLength + ", " + jsonLength);
                return false;
            }
            if (IsParsingFailed(binaryReader, jsonLength)) return false;

            return TryGetJsonString(binaryReader, jsonLength);
        }

        private int GetLengthFromBytes(BinaryReader binaryReader, int count)
        {
            byte[] lengthBytes = binaryReader.ReadBytes(count);
            // Reversing before BitConverter turns the big-endian wire order into host order on a
            // little-endian machine; callers pass 4 so ToInt32 has enough bytes.
            Array.Reverse(lengthBytes);
            return BitConverter.ToInt32(lengthBytes, 0);
        }

        private void ReadType(BinaryReader binaryReader)
        {
            byte[] typeBytes = binaryReader.ReadBytes(2);
            Array.Reverse(typeBytes);
            short type = BitConverter.ToInt16(typeBytes, 0);
            LogManager.Instance.WriteMessage("  └ Type: " + type);
        }

        private bool TryGetJsonString(BinaryReader binaryReader, int jsonLength)
        {
            byte[] dataBytes = binaryReader.ReadBytes(jsonLength);
            // If decryption returns null, parsing fails and JsonString keeps its earlier value.
            byte[] decryptedData = NotificationSession.DecryptData(dataBytes);
            if (decryptedData == null)
            {
                return false;
            }

            this.JsonString = Encoding.UTF8.GetString(decryptedData);
            return true;
        }

        /// <summary>
        /// Comparing against Length minus Position requires a stream that supports both properties;
        /// non-seekable streams throw there.
        /// </summary>
        private bool IsParsingFailed(BinaryReader binaryReader, long NumberOfBytesToRemain)
        {
            if (GetRemainingBytes(binaryReader) < NumberOfBytesToRemain)
            {
                LogManager.Instance.WriteMessage("Parsing failed, UnCosummedBuffer: " + GetRemainingBytes(binaryReader));
                return true;
            }

            return false;
        }

        private long GetRemainingBytes(BinaryReader binaryReader)
        {
            return binaryReader.BaseStream.Length - binaryReader.BaseStream.Position;
        }

        public static void ToBuffer(BinaryWriter binaryWriter, string json, bool writeLog = true)
        {
            LogManager.Instance.WriteMessage("==================================================================================");
            LogManager.Instance.WriteMessage("# ToBuffer");

            // The payload is encrypted UTF-8, so its length, not the string length, goes into both
            // length fields.
            byte[] jsonBytes = NotificationSession.EncryptData(Encoding.UTF8.GetBytes(json));
            if (jsonBytes == null)
            {
                // When encryption fails, nothing is written to the writer.
                return;
            }

            int totalLength = HeaderByteCount + jsonBytes.Length;

            LogManager.Instance.WriteMessage("  └ Length: " + totalLength);

            // writeLog hides only the JSON text; the length and separator lines are always logged.
            if (writeLog)
                LogManager.Instance.WriteMessage("  └ Json: " + json);

            binaryWriter.Write(GetReversedInt32Bytes(totalLength));
            // Every frame written carries type 1, which FromBuffer reads back but does not check.
            binaryWriter.Write(GetReversedInt16Bytes(FixedTypeValue));
            binaryWriter.Write(GetReversedInt32Bytes(jsonBytes.Length));
            binaryWriter.Write(jsonBytes);

            LogManager.Instance.WriteMessage("==================================================================================");
        }

        private static byte[] GetReversedInt32Bytes(int value)
        {
            byte[] valueBytes = BitConverter.GetBytes(value);
            Array.Reverse(valueBytes);
            return valueBytes;
        }

        private static byte[] GetReversedInt16Bytes(short value)
        {
            byte[] valueBytes = BitConverter.GetBytes(value);
            Array.Reverse(valueBytes);
            return valueBytes;
        }
    }
}
