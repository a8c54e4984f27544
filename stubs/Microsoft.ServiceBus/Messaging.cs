// Stand-in for the Service Bus client (WindowsAzure.ServiceBus) and its namespace, which can't be had here.
// A queue is the folder <temp folder>/<Endpoint's host>/<queue path>; a message is a file in it, its bytes the body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.ServiceBus.Messaging
{
    public enum ReceiveMode { PeekLock }

    public class MessagingFactory
    {
        private readonly string folder;

        private MessagingFactory(string folder)
        {
            this.folder = folder;
        }

        public static MessagingFactory CreateFromConnectionString(string connectionString)
        {
            string endpoint = connectionString.Split(';').First(p => p.StartsWith("Endpoint=")).Substring("Endpoint=".Length);
            return new MessagingFactory(Path.Combine(Path.GetTempPath(), new Uri(endpoint).Host));
        }

        public MessageReceiver CreateMessageReceiver(string path, ReceiveMode receiveMode)
        {
            return new MessageReceiver(Directory.CreateDirectory(Path.Combine(folder, path)).FullName);
        }
    }

    public class MessageReceiver
    {
        private static readonly TimeSpan serverWaitTime = TimeSpan.FromSeconds(60);
        private readonly string folder;
        // Peek-locked files of all receivers, as the namespace holds them; a receiver's locks end when it closes.
        internal static readonly Dictionary<string, MessageReceiver> locked = new Dictionary<string, MessageReceiver>();
        private bool closed;

        internal MessageReceiver(string folder)
        {
            this.folder = folder;
        }

        // Waits for the first message in file-name order that no receiver holds locked; null after the server's wait time.
        public async Task<BrokeredMessage> ReceiveAsync()
        {
            DateTime end = DateTime.UtcNow + serverWaitTime;
            while (true)
            {
                if (closed) throw new ObjectDisposedException(nameof(MessageReceiver), "The receiver is closed.");
                lock (locked)
                {
                    string file = Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault(f => !locked.ContainsKey(f));
                    if (file != null)
                    {
                        locked.Add(file, this);
                        return new BrokeredMessage(file);
                    }
                }
                if (DateTime.UtcNow >= end) return null;
                await Task.Delay(100);
            }
        }

        public void Close()
        {
            closed = true;
            lock (locked) foreach (string file in locked.Where(l => l.Value == this).Select(l => l.Key).ToList()) locked.Remove(file);
        }
    }

    public class BrokeredMessage
    {
        private readonly string file;

        internal BrokeredMessage(string file)
        {
            this.file = file;
        }

        // The body as a Stream, the only type that Program asks for.
        public T GetBody<T>()
        {
            return (T)(object)new MemoryStream(File.ReadAllBytes(file));
        }

        public Task CompleteAsync()
        {
            lock (MessageReceiver.locked)
            {
                File.Delete(file);
                MessageReceiver.locked.Remove(file);
            }
            return Task.CompletedTask;
        }
    }
}
