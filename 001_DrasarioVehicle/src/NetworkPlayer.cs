/*
 * Connects a Dynamics instance to a networked client. Each MotionInitialized or ValidFixedUpdate
 * event sends the frame count and the serialized motion to the server. Each server message is
 * deserialized back into the same Dynamics. Both paths hold _locker while they use the shared
 * reader or writer.
 */
using System;
using UnityEngine.Networking;
using Drasario.Serialization;
using Drasario.Network;

namespace Drasario.Vehicle
{
    public class NetworkPlayer : ClientPlayer, IDisposable
    {
        Dynamics _dynamics;

        public NetworkPlayer(NetworkClient client, byte id, Dynamics dynamics)
            : base(client, id, 1000)
        {
            // The handler sends data, so Destroy removes this subscription and drops the
            // reference.
            dynamics.EventHandler += HandleDynamicsEvent;
            _dynamics = dynamics;
        }

        public Dynamics Dynamics => _dynamics;

        public override void Destroy()
        {
            base.Destroy();

            if (_dynamics != null)
            {
                _dynamics.EventHandler -= HandleDynamicsEvent;
                _dynamics = null;
            }
        }

        protected override void ReceiveBytesFromServer(byte[] data)
        {
            lock (_locker)
            {
                base.ReceiveBytesFromServer(data);

                SerializationReader reader = Reader;
                // The leading Int32 is discarded so the reader sits at the motion data.
                reader.ReadInt32(); // Skip Count.

                _dynamics.DeserializeMotion(reader);
            }
        }

        void SendDynamicsMotion()
        {
            lock (_locker)
            {
                SerializationWriter writer = Writer;
                // Frame count goes ahead of the motion, the same layout the receive path expects:
                // one Int32, then the motion.
                writer.Write(_dynamics.FrameCount);

                _dynamics.SerializeMotion(writer);

                SendWriterDataToServer();
            }
        }

        void HandleDynamicsEvent(object sender, EventType eventType)
        {
            if (eventType == EventType.MotionInitialized || eventType == EventType.ValidFixedUpdate)
                SendDynamicsMotion();
        }
    }
}
