// Stand-in for the host's inter-process messages (ISimpleIpc): the real one is a server of the
// host program that cannot be had here. Each instance stands for one process; a broadcast reaches
// every other live instance on the same channel, synchronously, on the broadcasting thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Ellemex.Framework.SmmContracts;

namespace Ellemex.Stubs.Services
{
    public sealed class SimpleIpc : ISimpleIpc, IDisposable
    {
        static readonly List<SimpleIpc> instances = new List<SimpleIpc>();
        static int lastSenderId;
        readonly string channel;

        /// <summary>Joins a channel: the process-wide one by default, or a named one that keeps, e.g., one test's instances apart.</summary>
        public SimpleIpc(string channel = "")
        {
            this.channel = channel ?? string.Empty;
            SenderId = Interlocked.Increment(ref lastSenderId);
            lock (instances)
            {
                instances.Add(this);
            }
        }

        public int SenderId { get; private set; }

        public event EventHandler<ISimpleIpcEventArgs> MessageReceived;

        /// <summary>Delivers the message to the other instances; a receiver's exception stays with the receiver (traced).</summary>
        public void Broadcast(SimpleIpcMessage message)
        {
            SimpleIpc[] receivers;
            lock (instances)
            {
                receivers = instances.Where(i => i != this && i.channel == channel).ToArray();
            }
            var args = new MessageEventArgs(message, SenderId);
            foreach (var receiver in receivers)
            {
                var handler = receiver.MessageReceived;
                try
                {
                    if (handler != null)
                    {
                        handler(receiver, args);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("SimpleIpc: {0} failed in instance {1}: {2}", message, receiver.SenderId, ex);
                }
            }
        }

        /// <summary>Leaves the channel: the instance gets no more messages.</summary>
        public void Dispose()
        {
            lock (instances)
            {
                instances.Remove(this);
            }
        }

        sealed class MessageEventArgs : EventArgs, ISimpleIpcEventArgs
        {
            public MessageEventArgs(SimpleIpcMessage message, int senderId)
            {
                Message = message;
                SenderId = senderId;
            }

            public SimpleIpcMessage Message { get; private set; }

            public int SenderId { get; private set; }
        }
    }
}
