using System;


namespace Logging
{
    /// <summary>
    /// A logged session as stored in the database, with its start date and any extra info.
    /// </summary>
    public interface ILogSession
    {
        /// <summary>
        /// Id of the session in DB.
        /// </summary>
        int Id
        {
            get;
        }
        /// <summary>
        /// Date the session was started.
        /// </summary>
        DateTime StartDate
        {
            get;
        }
        /// <summary>
        /// Extra text kept with the session; no format is defined here.
        /// </summary>
        string AdditionalInfo
        {
            get;
        }
    }
}
