/*
 * Frames JSON messages for the notification channel as a 10-byte header followed by the payload
 * bytes. The header holds a big-endian total length, a 2-byte type and a payload length. ToBuffer
 * encodes the string as UTF-8, encrypts it when NotificationSession.SessionKeyManager is set, and
 * writes the header and bytes. FromBuffer reads a frame back and decrypts it with that same shared
 * key manager before storing the text in JsonString.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Data;

using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Quavilor.ValnoRia.Notification.Managers
{
    public class ProtocolData
    {
        /// <summary>
        /// Set only when FromBuffer succeeds; a later failed parse returns before assignment and
        /// leaves the previous value in place.
        /// </summary>
        public string JsonString { get; private set; }

        public async Task<bool> FromBuffer(BinaryReader dr)
        {
            LogManager.Instance.WriteMessage("==================================================================================");
            LogManager.Instance.WriteMessage("# FromBuffer");

            // ReadBytes returns a short array instead of throwing when the stream ends, so fewer
            // than four bytes means the header was cut off.
            byte[] length = dr.ReadBytes(4);
            if (length.Length < 4)
            {
                LogManager.Instance.WriteMessage("Parsing failed, UnCosummedBuffer: " + length.Length.ToString());
                return false;
            }
            // Header integers are big-endian on the wire, and BitConverter reads in host order, so
            // reversing converts them on a little-endian host.
            Array.Reverse(length);
            int totalLength = BitConverter.ToInt32(length, 0);
            LogManager.Instance.WriteMessage("  └ Total Length: " + totalLength.ToString());

            if (dr.BaseStream.Length - dr.BaseStream.Position < 2)
            {
                LogManager.Instance.WriteMessage("Parsing failed, UnCosummedBuffer: " + (dr.BaseStream.Length - dr.BaseStream.Position).ToString());
                return false;
            }
            // The type is only logged; FromBuffer accepts any value here.
            byte[] type = dr.ReadBytes(2);
            Array.Reverse(type);
            Int16 readType = BitConverter.ToInt16(type, 0);
            LogManager.Instance.WriteMessage("  └ Type: " + readType.ToString());

            if (dr.BaseStream.Length - dr.BaseStream.Position < 6)
            {
                LogManager.Instance.WriteMessage("Parsing failed, UnCosummedBuffer: " + (dr.BaseStream.Length - dr.BaseStream.Position).ToString());
                return false;
            }

            byte[] dataLength = dr.ReadBytes(4);
            Array.Reverse(dataLength);
            int jsonLength = BitConverter.ToInt32(dataLength, 0);
            LogManager.Instance.WriteMessage("  └ Json Length: " + jsonLength.ToString());

            NotificationData receivedData = new NotificationData();

            DateTime Lastupdated = DateTime.Now;
            long serverTime = Lastupdated.Ticks;

            if (dr.BaseStream.Length - dr.BaseStream.Position < jsonLength)
            {
                LogManager.Instance.WriteMessage("Parsing failed, UnCosummedBuffer : " + (dr.BaseStream.Length - dr.BaseStream.Position).ToString());
                return false;
            }

            // The total length counts the 10 header bytes, so a total of 110 leaves a 100-byte
            // body. The body is read by this count rather than by jsonLength, and a negative
            // result rejects a header whose total is smaller than the header itself.
            int bodyLength = totalLength - 10;
            if (bodyLength < 0 || dr.BaseStream.Length - dr.BaseStream.Position < bodyLength)
            {
                LogManager.Instance.WriteMessage("Parsing failed, Total Length: " + totalLength.ToString() + ", UnCosummedBuffer : " + (dr.BaseStream.Length - dr.BaseStream.Position).ToString());
                return false;
            }

            // Decryption uses the same shared session key manager that ToBuffer encrypts with.
            byte[] json = dr.ReadBytes(bodyLength);
            if (NotificationSession.SessionKeyManager != null)
            {
                json = NotificationSession.SessionKeyManager.DecryptData(json);
            }

            JsonString = Encoding.UTF8.GetString(json);
            LogManager.Instance.WriteMessage("  └ Json: " + JsonString);
            LogManager.Instance.WriteMessage("==================================================================================");

            return true;
        }

        public static void ToBuffer(BinaryWriter bw, string json)
        {
            LogManager.Instance.WriteMessage("==================================================================================");
            LogManager.Instance.WriteMessage("# ToBuffer");

            byte[] byteJSON = Encoding.UTF8.GetBytes(json);

            // 개별 메시지 SessionID 적용
            if(NotificationSession.SessionKeyManager != null)
            {
                // Encrypting before measuring makes both length fields below describe the
                // encrypted bytes, which is the count FromBuffer reads back as total minus header.
                byteJSON = NotificationSession.SessionKeyManager.EncryptData(byteJSON);
            }
            //  └  message 타입 : length (int) + packet type(short so two byte) + json length (int) + json

            int len = 4 + 2 + 4 + byteJSON.Length;
            LogManager.Instance.WriteMessage("  └ Length: " + len.ToString());
            // The plain JSON is logged, not the encrypted bytes that are written.
            LogManager.Instance.WriteMessage("  └ Json: " + json);

            // The total counts its own header: 50 encrypted bytes give 4 + 2 + 4 + 50 = 60.
            byte[] lengths = BitConverter.GetBytes(len);
            Array.Reverse(lengths);
            bw.Write(lengths);

            // Outgoing frames always carry type 1.
            byte[] binaryType = BitConverter.GetBytes((short)1);
            Array.Reverse(binaryType);
            bw.Write(binaryType);

            byte[] jsonLength = BitConverter.GetBytes(byteJSON.Length);
            Array.Reverse(jsonLength);
            bw.Write(jsonLength);
            bw.Write(byteJSON);
            LogManager.Instance.WriteMessage("==================================================================================");
        }
    }
}
