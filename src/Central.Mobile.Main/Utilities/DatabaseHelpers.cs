using System;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Webservices.WorkflowEngine;


namespace Central.Mobile.Main.Utilities
{
    /// <summary>
    /// Holds date constants shared by code that stores values in SQL.
    /// </summary>
    static class DatabaseHelpers
    {
        /// <summary>
        /// Gets the minimum date supported in SQL
        /// </summary>
        public static DateTime GetDatabaseMinDate()
        {
            // The time part is 01:00, so this is one hour after midnight on that day; a new
            // DateTime with Kind Unspecified is returned on each call.
            return new DateTime(1753, 1, 1, 1, 0, 0);
        }
    }
}
