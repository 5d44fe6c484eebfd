// Stand-in for MSMQ (System.Messaging): Mono's MessageQueue throws NotImplementedException for
// GetPrivateQueuesByMachine. The private queues of this machine are kept in the process.
using System;
using System.Collections.Generic;

namespace System.Messaging
{
    public enum MessageQueueAccessRights { ReceiveMessage = 2, PeekMessage = 8 }

    public enum AccessControlEntryType { Allow = 1 }

    public class MessageQueue
    {
        private const string PrivatePrefix = @"private$\";

        private static readonly Dictionary<string, List<string>> queues = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        private readonly string name;

        public MessageQueue(string path)
        {
            name = NameOf(path);
        }

        public string QueueName
        {
            get { return PrivatePrefix + name; }
        }

        public static MessageQueue Create(string path)
        {
            string queueName = NameOf(path);
            // The real MessageQueue.Create throws MessageQueueException when the queue already
            // exists; this stub throws InvalidOperationException instead.
            if (queues.ContainsKey(queueName)) throw new InvalidOperationException("A queue with the path " + path + " already exists.");
            queues.Add(queueName, new List<string>());
            return new MessageQueue(path);
        }

        public static MessageQueue[] GetPrivateQueuesByMachine(string machineName)
        {
            CheckMachine(machineName);
            List<MessageQueue> result = new List<MessageQueue>();
            foreach (string queueName in queues.Keys) result.Add(new MessageQueue(@".\" + PrivatePrefix + queueName));
            return result.ToArray();
        }

        /// <summary>
        /// Records the grant on the queue.
        /// </summary>
        public void SetPermissions(string user, MessageQueueAccessRights rights, AccessControlEntryType entryType)
        {
            queues[name].Add(entryType + " " + rights + " " + user);
        }

        // A path is "machine\private$\name"; only this machine's queues can be had.
        private static string NameOf(string path)
        {
            string[] parts = path.Split('\\');
            if (parts.Length != 3 || !String.Equals(parts[1], "private$", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Not the path of a private queue: " + path);
            CheckMachine(parts[0]);
            return parts[2];
        }

        private static void CheckMachine(string machineName)
        {
            // Any machine but this one throws here, while the real class can reach queues on other
            // machines.
            if (machineName != "." && !String.Equals(machineName, "localhost", StringComparison.OrdinalIgnoreCase)
                && !String.Equals(machineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The message queuing service on " + machineName + " is not reachable.");
        }
    }
}
