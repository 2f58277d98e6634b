using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Misaro.Tracing
{
    /// <summary>
    /// Use the Tracer for debugging purposes to group trace messages in categories.
    /// </summary>
    public sealed class Tracer
    {
        /// <summary>
        /// Keys are boxed TracingCategories values; each maps to a List&lt;string&gt; that is
        /// created on the first message of that category.
        /// </summary>
        private static Hashtable _messages = new Hashtable();
        private static bool _tracingEnabled = false;

        /// <summary>
        /// Gets or sets a value that determines whether tracing is enabled.
        /// </summary>
        /// <value><c>true</c> if tracing is enabled; otherwise, <c>false</c>.</value>
        public static bool TracingEnabled
        {
            get { return _tracingEnabled; }
            set { _tracingEnabled = value; }
        }

        /// <summary>
        /// Adds the message.
        /// </summary>
        /// <param name="msg">The trace message.</param>
        public static void AddMessage(string msg)
        {
            AddMessage(msg, TracingCategories.Note);
        }

        /// <summary>
        /// Adds the trace message to a specific <see cref="TracingCategories"/> category.
        /// </summary>
        /// <param name="msg">The trace message.</param>
        /// <param name="category">The category the message belongs to.</param>
        public static void AddMessage(string msg, TracingCategories category)
        {        
            // When tracing is off, messages are dropped and are not kept for later.
            if (TracingEnabled)
            {
                List<string> c = _messages.ContainsKey(category) ? _messages[category] as List<string> : null;
                if (c == null)
                {
                    c = new List<string>();
                    _messages[category] = c;
                }
                c.Add(msg);
            }
        }

        /// <summary>
        /// Clears the messages.
        /// </summary>
        public static void ClearMessages()
        {
            // Clears every category whether or not tracing is enabled.
            _messages.Clear();
        }

        /// <summary>
        /// Gets the messages specified by a category.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <returns></returns>
        public static string GetMessagesByCategory(TracingCategories category)
        {
            return GetMessagesByCategory(category, false, "\n\n");
        }

        public static string GetMessagesByCategory(TracingCategories category, bool distinctOnly)
        {
            return GetMessagesByCategory(category, distinctOnly, "\n\n");
        }

        public static string GetMessagesByCategory(TracingCategories category, bool distinctOnly, string lineEnd)
        {            
            if (_messages.ContainsKey(category))
            {
                List<string> c = _messages[category] as List<string>;
                if (c == null)
                    return "";

                // Distinct keeps the first occurrence of each message in its original order.
                string[] s = distinctOnly ? c.Distinct().ToArray() : c.ToArray();
                if (s != null)
                {
                    if (lineEnd != null && lineEnd != "")
                    {
                        // The separator goes after every entry but the last, so there is no
                        // trailing separator: ["a","b"] with "\n\n" gives "a\n\nb". A null or
                        // empty lineEnd joins entries directly.
                        for (int i = 0; i < s.Length - 1; i++)                        
                            s[i] = s[i] + lineEnd;                        
                    }

                    return string.Concat(s);
                }
            }

            // An unknown category gives an empty string, not null.
            return "";
        }
    }
}
