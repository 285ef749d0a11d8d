using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Security.Principal;

namespace Logging
{
    /// <summary>
    /// <c>LogEntry</c> is a log entry which has information
    /// how it was created. LogEntry has an image file that's
    /// optional. If image file location is specified in a LogEntry instance,
    /// but no file exists in the location, then LogEntry image property returns null.
    /// </summary>
    public class LogEntry : ILogEntry
    {
        #region members
        private string _assembly;
        private string _class;
        private string _method;
        private LogCategoryContainer _categories;
        private MethodBase _caller;
        private int _threadId;
        private string _threadName;
        private string _windowsIdentity;
        private DateTime _date;
        private long _timeStamp;
        private LogMessageTag _tag;
        private string _message;
        private byte[] _image;
        private IImageReader _imageReader;
        private int _sessionId;
        #endregion

        /// <summary>
        /// Every element must be a LogCategoryAttribute, or the loop's cast throws. Duplicates
        /// within one attribute set are dropped, and null is returned when nothing is found.
        /// </summary>
        private LogCategoryContainer _extractCategoriesFromArray( object[] attribs )
        {
            List<string> cats = new List<string>();
            foreach (LogCategoryAttribute attrib in attribs)
            {
                foreach (string s in attrib.LogCategories)
                {
                    if (!cats.Contains(s))
                    {
                        cats.Add(s);
                    }
                }                                
            }
            LogCategoryContainer res = null;
            if (cats.Count > 0)
            {
                res = new LogCategoryContainer(cats);
            }
            return res;
        }

        /// <summary>
        /// Inspects the reflection information of the caller to get assembly, class and method names, if reflection caller
        /// was supplied to the constructor.
        /// </summary>
        private void _interrogateReflection()
        {
            // Reflection data is resolved lazily; the property getters call this again while their
            // field is null or empty.
            if (_caller != null )
            {
                // DeclaringType must be non-null, so a global or dynamic method would throw here.
                _assembly = _caller.DeclaringType.Assembly.GetName().Name;
                _class = _caller.DeclaringType.Name;
                _method = _caller.Name;
                // Categories not supplied 
		        if( _categories == null )
		        {
                    // The order is method, then class, then assembly; names repeated across levels
                    // are not removed.
                    List<ILogCategory> cats = new List<ILogCategory>();
                    // Method
                    // Class
                    // Assembly
                    object[] attribs = _caller.GetCustomAttributes(typeof(LogCategoryAttribute), false);
                    if (attribs != null && attribs.Length > 0)
                    {
                        // AddRange relies on LogCategoryContainer being an IEnumerable of
                        // ILogCategory; a null result would throw, but it only happens when
                        // attribs has entries with no categories.
                        cats.AddRange( _extractCategoriesFromArray(attribs) );
                    }
                    attribs = _caller.DeclaringType.GetCustomAttributes(typeof(LogCategoryAttribute), false);
                    if (attribs != null && attribs.Length > 0)
                    {
                        cats.AddRange(_extractCategoriesFromArray(attribs));
                    }
                    attribs = _caller.DeclaringType.Assembly.GetCustomAttributes(typeof(LogCategoryAttribute), false);
                    if (attribs != null && attribs.Length > 0)
                    {
                        cats.AddRange(_extractCategoriesFromArray(attribs));
                    }
                    
                    if (cats.Count > 0)
                    {
                        _categories = new LogCategoryContainer(cats);
                    }
		        }
            }
            else
            {
                // The placeholders are not empty, so later getters do not run reflection again.
                _assembly = "No reflection info";
                _class = "No reflection info";
                _method = "No reflection info";
            }
	        // This keeps Categories from returning null; an empty container stops the Categories
	        // getter from trying again.
	        if( _categories == null )
	        {
                _categories = new LogCategoryContainer( default(IEnumerable<string>) );
	        }
        }

		/// <summary>
		/// <see cref="ILogEntry.Message"/>
		/// </summary>
		public string Message
		{
			get { return _message; }
        }
        /// <summary>
        /// <see cref="ILogEntry.Tag"/>
        /// </summary>
        public LogMessageTag Tag
        {
            get { return _tag; }
        }
        /// <summary>
        /// <see cref="ILogEntry.Timestamp"/>
        /// </summary>
        public long Timestamp
        {
            get { return _timeStamp; }
        }
        /// <summary>
        /// <see cref="ILogEntry.Date"/>
        /// </summary>
        public DateTime Date
        {
            get { return _date; }
        }
        /// <summary>
        /// <see cref="ILogEntry.DateString"/>
        /// </summary>
        public string DateString
        {
            // The format is fixed, e.g. 05.03.2021 14:07:09.042, and is not affected by culture.
            get { return _date.ToString("dd.MM.yyyy HH:mm:ss.fff"); }
        }
        /// <summary>
        /// <see cref="ILogEntry.ThreadId"/>
        /// </summary>
        public int ThreadId
        {
            get { return _threadId; }
        }
        /// <summary>
        /// <see cref="ILogEntry.ThreadName"/>
        /// </summary>
        public string ThreadName
        {
            get { return _threadName; }
        }
        /// <summary>
        /// <see cref="ILogEntry.WindowsIdentity"/>
        /// </summary>
        public string WindowsIdentity
        {
            get { return _windowsIdentity; }
        }
		/// <summary>
		/// <see cref="ILogEntry.MethodName"/>
		/// </summary>
		public string MethodName
		{
			get
            {
                // An empty name passed to the name-based constructor also starts reflection, which
                // with no caller replaces all three names with placeholders.
                if( String.IsNullOrEmpty( _method ) )
                {
                    _interrogateReflection();
                }

				return _method;
			}
        }
        /// <summary>
        /// <see cref="ILogEntry.ClassName"/>
        /// </summary>
        public string ClassName
        {
            get
            {
                if( String.IsNullOrEmpty( _class ) )
                {
                    _interrogateReflection();
                }
                
                return _class;
            }
        }
        /// <summary>
        /// <see cref="ILogEntry.AssemblyName"/>
        /// </summary>
        public string AssemblyName
        {
            get
            {
                if( String.IsNullOrEmpty( _assembly ) )
                {
                    _interrogateReflection();
                }
                
                return _assembly;
            }
        }
        /// <summary>
        /// <see cref="ILogEntry.Categories"/>
        /// </summary>
        public IEnumerable<ILogCategory> Categories
        {
            get
            {
		        if( _categories == null )
		        {
			        _interrogateReflection();
		        }
		
                return _categories;
            }
        }
        /// <summary>
        /// <see cref="ILogEntry.Image"/>
        /// </summary>
        public byte[] Image
        {
            get
            {
                byte[] result = null;
                // A reader, when given, takes priority over the stored bytes, and it is called on
                // every read.
                if(_imageReader == null)
                {
                    result = _image;
                }
                else
                {
                    result = _imageReader.ReadImage(this);
                }
                return result;
            }
        }
        /// <summary>
        ///  <see cref="ILogEntry.SessionId"/>
        /// </summary>
        public int SessionId
        {
            get { return _sessionId; }
        }
        /// <summary>
        /// Constructs a new <c>LogEntry</c> instance.
        /// </summary>
        /// <param name="message">The log message.</param>
        /// <param name="tag">The log tag.</param>
        /// <param name="thread_id">Managed thread id.</param>
        /// <param name="date">The date when the entry was created.</param>
        /// <param name="timestamp">Timestamp of the log entry creation.</param>
        /// <param name="categories">Categories the entry belongs to.</param>
        /// <param name="caller">The calling method for getting assembly, class and method names for the entry.</param>
        /// <param name="image">Image file in binary format.</param>
        public LogEntry(    string message, LogMessageTag tag, int thread_id, string thread_name, string windows_identity, DateTime date,
                            long timestamp, string[] categories, MethodBase caller, byte[] image )
            : this( message, tag, thread_id, thread_name, windows_identity, date, timestamp, categories, caller, image, -1 )
        {
        }
        /// <summary>
        /// Constructs a new <c>LogEntry</c> instance.
        /// </summary>
        /// <param name="message">The log message.</param>
        /// <param name="tag">The log tag.</param>
        /// <param name="thread_id">Managed thread id.</param>
        /// <param name="date">The date when the entry was created.</param>
        /// <param name="timestamp">Timestamp of the log entry creation.</param>
        /// <param name="categories">Categories the entry belongs to.</param>
        /// <param name="caller">The calling method for getting assembly, class and method names for the entry.</param>
        /// <param name="image">Image file in binary format.</param>
        /// <param name="session_id">Session ID</param>
        public LogEntry( string message, LogMessageTag tag, int thread_id, string thread_name, string windows_identity, DateTime date,
                         long timestamp, string[] categories, MethodBase caller, byte[] image, int session_id )
        {
			// Both Enqueue fallback paths depend on this throwing for a null or empty message.
			if( string.IsNullOrEmpty( message ) )
			{
				throw new ArgumentException( "LogEntry..ctor(): String.IsNullOrEmpty( message ) == true!" );
			}

			_message = message;
			_tag = tag;
			_threadId = thread_id;
            _date = date;
            _timeStamp = timestamp;
            _caller = caller;
            _threadName = thread_name;
            _windowsIdentity = windows_identity;
            _image = image;
            _sessionId = session_id;

            // The categories are sorted and made distinct; Distinct relies on LogCategory's
            // equality. With none given, the field stays null so attributes are consulted later.
            if (categories != null && categories.Length > 0)
            {
                _categories = new LogCategoryContainer(
                    (from s in categories
                    select (ILogCategory)(new LogCategory(s))
                    into c
                    orderby c.Category
                    select c).Distinct());
            }
        }
        /// <summary>
        /// Constructs a new <c>LogEntry</c> instance.
        /// </summary>
        /// <param name="message">The log message.</param>
        /// <param name="tag">The log tag.</param>
        /// <param name="thread_id">Managed thread id.</param>
        /// <param name="thread_name">Managed thread name.</param>
        /// <param name="windows_identity">Windows identity the entry was created under.</param>
        /// <param name="date">The date when the entry was created.</param>
        /// <param name="timestamp">Timestamp of the log entry creation.</param>
        /// <param name="categories">Categories the entry belongs to.</param>
        /// <param name="assembly_name">Assembly name log entry is created in</param>
        /// <param name="class_name">Class name log entry is created in</param>
        /// <param name="method_name">Method name log entry is created in</param>
        /// <param name="image_reader">Reader for image</param>
        public LogEntry(    string message, LogMessageTag tag, int thread_id, string thread_name, string windows_identity, DateTime date,
                            long timestamp, String[] categories, String assembly_name, String class_name, String method_name, IImageReader image_reader )
            : this( message, tag, thread_id, thread_name, windows_identity, date, timestamp, categories, assembly_name, class_name, method_name, image_reader, -1 )
        {
        }
        /// <summary>
        /// Constructs a new <c>LogEntry</c> instance.
        /// </summary>
        /// <param name="message">The log message.</param>
        /// <param name="tag">The log tag.</param>
        /// <param name="thread_id">Managed thread id.</param>
        /// <param name="thread_name">Managed thread name.</param>
        /// <param name="windows_identity">Windows identity the entry was created under.</param>
        /// <param name="date">The date when the entry was created.</param>
        /// <param name="timestamp">Timestamp of the log entry creation.</param>
        /// <param name="categories">Categories the entry belongs to.</param>
        /// <param name="assembly_name">Assembly name log entry is created in</param>
        /// <param name="class_name">Class name log entry is created in</param>
        /// <param name="method_name">Method name log entry is created in</param>
        /// <param name="image_reader">Reader for image</param>
        /// <param name="sessionId">SessionId</param>
        public LogEntry(    string message, LogMessageTag tag, int thread_id, string thread_name, string windows_identity, DateTime date,
                            long timestamp, string[] categories, string assembly_name, string class_name, string method_name, IImageReader image_reader, int sessionId )
        {
			if( string.IsNullOrEmpty( message ) )
			{
				throw new ArgumentException( "LogEntry..ctor(): String.IsNullOrEmpty( message ) == true!" );
			}
			// Here categories are required but may be empty, which gives an empty container and
			// disables attribute lookup.
			if( categories == null )
			{
				throw new ArgumentNullException( "LogEntry..ctor(): ( categories == null ) == true!" );
			}
            if( image_reader == null )
            {
                throw new ArgumentNullException( "LogEntry..ctor(): ( image_reader == null ) == true!" );
            }

			_message = message;
			_tag = tag;
			_threadId = thread_id;
            _threadName = thread_name;
            _windowsIdentity = windows_identity;
            _date = date;
            _timeStamp = timestamp;
            _assembly = assembly_name;
            _class = class_name;
            _method = method_name;
            _imageReader = image_reader;
            _sessionId = sessionId;

            // This container is always set here, so reflection never looks up categories for
            // entries built this way.
            _categories = new LogCategoryContainer( (from s in categories
                                                    select (ILogCategory)(new LogCategory(s))
                                                    into c
                                                    orderby c.Category
                                                    select c).Distinct() );
        }
    }
}
