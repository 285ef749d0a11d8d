using System;

namespace Logging
{
    public class IdentifiableLogEntry : LogEntry, IEquatable<IdentifiableLogEntry>
    {
        #region members

        private int _id;

        #endregion

        #region properties

        /// <summary>
        /// Unique ID of the entry in the logging container.
        /// </summary>
        public int Id { get { return _id; } }

        #endregion

        #region methods

        /// <summary>
        /// Equality and hashing use only the id, so two entries with the same id are the same in
        /// sets and dictionaries whatever their contents.
        /// </summary>
        public override int GetHashCode()
        {
            return _id;
        }

        public bool Equals( IdentifiableLogEntry other )
        {
            // Null is never equal; obj of another type becomes null through the as cast and is
            // also unequal.
            if (Object.ReferenceEquals(null, other))
            {
                return false;
            }
            
            return _id.Equals( other.Id );
        }

        public override bool Equals( object obj )
        {
            return Equals( obj as IdentifiableLogEntry );
        }

        #endregion

        /// <summary>
        /// Constructs an instance of the <c>IdentifiableLogEntry</c>.
        /// </summary>
        /// <param name="id">Unique ID of the entry in the logging container.</param>
        /// <param name="message">The log message.</param>
        /// <param name="tag">The log tag.</param>
        /// <param name="thread_id">Managed thread id.</param>
        /// <param name="date">The date when the entry was created.</param>
        /// <param name="timestamp">Timestamp of the log entry creation.</param>
        /// <param name="categories">Categories the entry belongs to.</param>
        /// <param name="assembly_name">Assembly name log entry is created in</param>
        /// <param name="class_name">Class name log entry is created in</param>
        /// <param name="method_name">Method name log entry is created in</param>
        /// <param name="image_reader">Reader for image</param>
        /// <param name="session_id">Session ID</param>
        public IdentifiableLogEntry( int id, string message, LogMessageTag tag, int thread_id, string thread_name, string windows_identity, DateTime date,
            long timestamp, string[] categories, string assembly_name, string class_name, string method_name, IImageReader image_reader, int session_id )
            : base ( message, tag, thread_id, thread_name, windows_identity, date, timestamp, categories, assembly_name, class_name, method_name, image_reader, session_id )
        {
            _id = id;
        }
    }
}
