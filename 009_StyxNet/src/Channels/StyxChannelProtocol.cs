using System;
using System.IO;
using Styx.Net.Properties;

namespace Styx.Net.Channels
{
    /// <summary>
    /// The Styx framing of a packet: a header of version (1 byte), payload length (4 bytes) and a
    /// CRC-32 of those (4 bytes), then the payload and its CRC-32 (4 bytes). Numbers are
    /// big-endian. Every field is checked on reading.
    /// </summary>
    public class StyxChannelProtocol : IChannelProtocol
    {
        public const byte Version = 1;

        /// <summary>
        /// The largest payload a packet may carry.
        /// </summary>
        public const int MaxPacketSize = 16 * 1024 * 1024;

        public void Write(Stream stream, IPacket packet)
        {
            byte[] data = packet.Data;
            if (data.Length > MaxPacketSize)
                throw new InvalidDataException(Resources.Msg_TooLongPacket);

            byte[] frame = new byte[9 + data.Length + 4];
            frame[0] = Version;
            PutInt(frame, 1, (uint)data.Length);
            PutInt(frame, 5, Crc32(frame, 0, 5));
            Buffer.BlockCopy(data, 0, frame, 9, data.Length);
            PutInt(frame, 9 + data.Length, Crc32(data, 0, data.Length));
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        public IPacket Read(Stream stream)
        {
            byte[] header = new byte[9];
            if (!ReadAll(stream, header, true))
                return null;
            if (header[0] != Version)
                throw new InvalidDataException(Resources.Msg_InvalidProtocolVersion);
            if (GetInt(header, 5) != Crc32(header, 0, 5))
                throw new InvalidDataException(Resources.Msg_InvalidHeaderCRC);

            uint length = GetInt(header, 1);
            if (length > int.MaxValue)
                throw new InvalidDataException(Resources.Msg_InvalidPacketSize);
            if (length > MaxPacketSize)
                throw new InvalidDataException(Resources.Msg_TooLongPacket);

            byte[] data = new byte[length];
            byte[] crc = new byte[4];
            ReadAll(stream, data, false);
            ReadAll(stream, crc, false);
            if (GetInt(crc, 0) != Crc32(data, 0, data.Length))
                throw new InvalidDataException(Resources.Msg_InvalidPacketCRC);

            return new Packet(data);
        }

        /// <summary>
        /// Fills the buffer; the stream ending before the first byte returns false when that is
        /// allowed, and anywhere else means a broken connection.
        /// </summary>
        private static bool ReadAll(Stream stream, byte[] buffer, bool mayEnd)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read == 0)
                {
                    if (offset == 0 && mayEnd)
                        return false;
                    throw new EndOfStreamException(Resources.Msg_ConnectionWasBroken);
                }
                offset += read;
            }
            return true;
        }

        private static void PutInt(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint GetInt(byte[] buffer, int offset)
        {
            return (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3]);
        }

        private static uint Crc32(byte[] buffer, int offset, int count)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= buffer[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }

    /// <summary>
    /// Creates a <see cref="StyxChannelProtocol"/> for each connection.
    /// </summary>
    public class StyxChannelProtocolFactory : IFactory<IChannelProtocol>
    {
        public IChannelProtocol Create()
        {
            return new StyxChannelProtocol();
        }
    }
}
