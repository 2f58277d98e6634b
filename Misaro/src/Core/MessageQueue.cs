using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Misaro.Core
{
    /// <summary>
    /// Collects messages (warnings found while a plan loads) to be shown together once the load
    /// is done. Reading them empties the queue.
    /// </summary>
    public static class MessageQueue
    {
        private static readonly ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();

        public static void AddMessage(string message)
        {
            Messages.Enqueue(message);
        }

        public static bool HasMessages()
        {
            return !Messages.IsEmpty;
        }

        /// <summary>
        /// Returns the queued messages in the order they were added, joined by the separator, and
        /// removes them.
        /// </summary>
        public static string GetAllMessagesAsString(string separator)
        {
            var messages = new List<string>();
            while (Messages.TryDequeue(out string message))
            {
                messages.Add(message);
            }

            return string.Join(separator, messages);
        }
    }
}
