/*
 * Base for the database access classes: holds the connection string and the last connection
 * failure text, built from an exception as its message, the marker [StackTrace] and its stack
 * trace.
 */
using System;

namespace FenviVo.DataBases
{
    public abstract class DataBaseAccessBase
    {
        protected String DataBaseConnectionString;
        protected String ConnectionFailReason;

        protected void SetConnectionFailReason(String Reason)
        {
            ConnectionFailReason = Reason;
        }
        protected void SetConnectionFailReason(Exception exception)
        {
            ConnectionFailReason = exception.Message + "[StackTrace]" + exception.StackTrace;
        }
        public String FailToConnectToDataBaseReason { get { return ConnectionFailReason; } }
    }
}
