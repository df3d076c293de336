/*
 * Carries which input source changed and its new state; Sendable and ReceiveOnly share one enum
 * with Down and Up.
 */
using System;

namespace IpRadio.Services
{
    public class PttEventArgs : EventArgs
    {
        public enum KeyType
        {
            Ptt,
            Vox,
            Media,
            SpKey,
        }

        public enum State
        {
            Down,
            Up,
            Sendable,
            ReceiveOnly,
        }

        public KeyType keyType;
        public State state;
    }
}
