using System;
using System.IO;
using UnityEngine.Networking;
using Drasario.Serialization;

namespace Drasario.Network
{
    /// <summary>
    /// A player seen through a NetworkClient. What is written in Writer goes to the server in one
    /// packet led by the player's id; the packets the server relays for this id fill Reader.
    /// Packets for another id are left to the other players.
    /// </summary>
    public class ClientPlayer
    {
        protected readonly object _locker = new object();

        private NetworkClient _client;
        private byte _id;
        private byte[] _buffer;
        private SerializationWriter _writer;
        private SerializationReader _reader;

        public ClientPlayer(NetworkClient client, byte id, int bufferSize)
        {
            _client = client;
            _id = id;
            // One more byte than a message for the id that leads the packet.
            _buffer = new byte[bufferSize + 1];
            _writer = new SerializationWriter(new MemoryStream(bufferSize));
            _reader = new SerializationReader(new byte[bufferSize]);
            _client.BytesReceived += HandleBytesReceived;
        }

        protected SerializationWriter Writer => _writer;

        protected SerializationReader Reader => _reader;

        public virtual void Destroy()
        {
            lock (_locker)
            {
                if (_client != null)
                {
                    _client.BytesReceived -= HandleBytesReceived;
                    _client = null;
                }
            }
        }

        public void Dispose()
        {
            Destroy();
        }

        /// <summary>
        /// Puts a message of this player (without its id) in Reader, positioned after the header.
        /// </summary>
        protected virtual void ReceiveBytesFromServer(byte[] data)
        {
            lock (_locker)
            {
                _reader.Initialize(data);
            }
        }

        /// <summary>
        /// Sends what was written in Writer since the last send, and starts the next message.
        /// </summary>
        protected void SendWriterDataToServer()
        {
            lock (_locker)
            {
                int length = _writer.PositionFromHeader + SerializationWriter.HeaderSize;
                _writer.ContentToArray(_buffer);
                Array.Copy(_buffer, 0, _buffer, 1, length);
                _buffer[0] = _id;
                _client.SendBytes(_buffer, length + 1, 0);
                _writer.SeekAfterHeader();
            }
        }

        void HandleBytesReceived(byte[] packet)
        {
            if (packet.Length == 0 || packet[0] != _id)
                return;

            byte[] data = new byte[packet.Length - 1];
            Array.Copy(packet, 1, data, 0, data.Length);
            ReceiveBytesFromServer(data);
        }
    }
}
