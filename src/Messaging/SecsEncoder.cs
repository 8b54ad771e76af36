/*
 * Serializes a SECSMessage into one byte frame: a four-byte length, a ten-byte header, then the
 * encoded bytes of the message's Root item. Encode fixes the order, and the private helpers append
 * to one shared byte queue, so bytes land in the order the helpers are called. The finished header
 * is also handed back to the message through SetHeaderBytes.
 */
using Ralvelix.RenraTec;
using ArrayEncoding;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace Messaging
{
    class SecsEncoder
    {
        private readonly SECSMessage _message;
        /// <summary>
        /// Output buffer, never cleared, so a second Encode on the same instance appends another
        /// frame after the first.
        /// </summary>
        private readonly Queue<byte> _msgBytes;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SecsEncoder(SECSMessage message)
        {
            _msgBytes = new Queue<byte>();
            _message = message;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] Encode(int deviceId, bool wBit, long systemBytes)
        {
            // The length counts the header plus the body but not the four length bytes themselves.
            // With no message or no Root only the 10 header bytes count. Example: a 6-byte body
            // gives 16, and the returned array holds 4 + 10 + 6 = 20 bytes.
            long totalLength = 0;
            byte[] bodyBytes = null;
            SECSItem body = null;
            if (_message == null)
            {
                totalLength = 10L;
            }
            else
            {
                body = _message.Root;
                if (body == null)
                {
                    totalLength = 10L;
                }
                else
                {
                    bodyBytes = body.EncodeToBytes();
                    totalLength = bodyBytes.Length + 10;
                }
            }

            SetTotalMessageLength(totalLength);
            SetHeader(deviceId, wBit, systemBytes);
            if (body != null && bodyBytes.Length != 0)
            {
                WriteBytes(bodyBytes);
            }
            return _msgBytes.ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WriteBytes(byte[] bytes)
        {
            if (bytes == null)
            {
                return;
            }

            for (int i = 0; i < bytes.Length; i++)
            {
                _msgBytes.Enqueue(bytes[i]);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetTotalMessageLength(long length)
        {
            byte[] lengthBytes = ArrayToBytesEncoder.IntToBigEndianBytes((int)length, 4);
            WriteBytes(lengthBytes);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetHeader(int deviceId, bool wBit, long systemBytes)
        {
            byte[] tmp;
            byte[] header = new byte[10];
            tmp = ArrayToBytesEncoder.IntToBigEndianBytes(deviceId, 2);
            header[0] = tmp[0];
            header[1] = tmp[1];
            // If _message is null, the property access throws and the empty catch leaves bytes 2
            // and 3 at zero. Bytes 4 and 5 are never written and stay zero.
            try
            {
                // With default unchecked narrowing, Stream - 128 sets the high bit for streams
                // below 128: stream 1 gives -127, whose low byte is 0x81.
                if (wBit)
                    header[2] = (byte)(_message.Stream - 128);
                else
                    header[2] = (byte)(_message.Stream);

                header[3] = (byte)(_message.Function);
            }
            catch (Exception)
            {

            }

            tmp = ArrayToBytesEncoder.IntToBigEndianBytes((int)systemBytes, 4);
            header[6] = tmp[0];
            header[7] = tmp[1];
            header[8] = tmp[2];
            header[9] = tmp[3];

            _message?.SetHeaderBytes(header);

            WriteBytes(header);
        }
    }
}
