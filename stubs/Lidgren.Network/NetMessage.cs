// Replaces Lidgren.Network: the messages. Fields go out in the order written, numbers
// little-endian, a bool as one byte and a string as its UTF-8 length and bytes.
using System.IO;

namespace Lidgren.Network
{
    public enum NetDeliveryMethod : byte { Unreliable, ReliableUnordered, ReliableOrdered }

    public enum NetIncomingMessageType { StatusChanged, Data, VerboseDebugMessage, DebugMessage, WarningMessage, ErrorMessage }

    public enum NetConnectionStatus : byte { InitiatedConnect, Connected, Disconnected }

    public static class NetUtility
    {
        public static string ToHexString(long data) => data.ToString("X16");
    }

    public class NetOutgoingMessage
    {
        private readonly MemoryStream buffer = new MemoryStream();
        private readonly BinaryWriter writer;

        internal NetOutgoingMessage()
        {
            writer = new BinaryWriter(buffer);
        }

        public void Write(byte source) => writer.Write(source);
        /// <summary>
        /// A bool takes a whole byte here, where Lidgren packs it into a single bit, so both ends
        /// of a connection must use this same format.
        /// </summary>
        public void Write(bool source) => writer.Write(source);
        public void Write(int source) => writer.Write(source);
        internal void Write(long source) => writer.Write(source);
        public void Write(float source) => writer.Write(source);
        public void Write(string source) => writer.Write(source);
        internal void Write(byte[] source) => writer.Write(source);

        internal byte[] ToArray() => buffer.ToArray();
    }

    public class NetIncomingMessage
    {
        private readonly BinaryReader reader;

        internal NetIncomingMessage(NetIncomingMessageType type, NetConnection sender, byte[] data, int offset)
        {
            MessageType = type;
            SenderConnection = sender;
            LengthBytes = data.Length - offset;
            reader = new BinaryReader(new MemoryStream(data, offset, LengthBytes));
        }

        public NetIncomingMessageType MessageType { get; private set; }
        public NetConnection SenderConnection { get; private set; }
        public int LengthBytes { get; private set; }
        public NetDeliveryMethod DeliveryMethod { get; internal set; }
        public int SequenceChannel { get; internal set; }

        public byte ReadByte() => reader.ReadByte();
        public bool ReadBoolean() => reader.ReadBoolean();
        public int ReadInt32() => reader.ReadInt32();
        internal long ReadInt64() => reader.ReadInt64();
        public float ReadFloat() => reader.ReadSingle();
        public string ReadString() => reader.ReadString();
    }
}
