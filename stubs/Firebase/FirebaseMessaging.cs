// Stand-in for Firebase Cloud Messaging (Firebase.Messaging): no push service, so no token or message arrives; topics are kept in memory.
using System;
using System.Collections.Generic;

namespace Firebase.Messaging
{
    public class FirebaseMessage
    {
        public byte[] RawData { get; internal set; }
    }

    public sealed class TokenReceivedEventArgs : EventArgs
    {
        public string Token { get; internal set; }
    }

    public sealed class MessageReceivedEventArgs : EventArgs
    {
        public FirebaseMessage Message { get; internal set; }
    }

    public static class FirebaseMessaging
    {
        static readonly HashSet<string> topics = new HashSet<string>();

        public static event EventHandler<TokenReceivedEventArgs> TokenReceived;
        public static event EventHandler<MessageReceivedEventArgs> MessageReceived;

        public static void Subscribe(string topic)
        {
            topics.Add(topic);
        }

        public static void Unsubscribe(string topic)
        {
            topics.Remove(topic);
        }
    }
}
