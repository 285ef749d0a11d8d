/*
 * Serializable event data for one log entry: a key, a value and the name of the node it came from,
 * all fixed at construction.
 */
using System;

namespace CallFlowFramework
{
    [Serializable]
    public class LogEventArgs : EventArgs
    {
        public string Key { get; private set; }
        public string Value { get; private set; }

        public string NodeName { get; private set; }

        /// <summary>
        /// Formats the entry as "key : value"; the node name is left out.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} : {1}", Key, Value);
        }

        public LogEventArgs(string key, string value, string node_name)
        {
            Key = key;
            Value = value;
            NodeName = node_name;
        }
    }
}
