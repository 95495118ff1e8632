/*
 * Copies one workflow transition row into properties, with a fallback for most columns when the
 * value is null. Int columns fall back to 0, strings to null, the auto flag to false, and the
 * transition time to the current UTC time.
 */
using System;
using System.Collections.Generic;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Model
{
    public class TransitionLog
    {
        public TransitionLog(DataRowMobile row)
        {
            TokenId = GetInt(row, "tokenId");
            UserRef = GetInt(row, "wfUser");
            UserName = GetString(row, "wfUser_name");
            Workflow = GetString(row, "workflow");
            WorkflowDN = GetString(row, "workflowDN");
            Transition = GetString(row, "transition");
            TransitionDN = GetString(row, "transitionDN");
            Status = GetString(row, "status");
            // A null transition time is replaced by the time this object is built, not by any time
            // stored in the row.
            TransitionTime = (DateTime?)row["transitionTime"] ?? DateTime.UtcNow;
            PreviousOwner = GetInt(row, "previousOwner");
            CurrentOwner = GetInt(row, "currentOwner");
            PreviousPlace = GetString(row, "previousPlace");
            CurrentPlace = GetString(row, "currentPlace");
            PreviousWfVersion = GetString(row, "previousWfVersion");
            CurrentWfVersion = GetString(row, "currentWfVersion");
            AdditionalInfo = GetString(row, "additionalInfo");
            IsAutoTransition = ((bool?)row["isAutoTransition"]).GetValueOrDefault();
            Id = GetInt(row, "id");
            // Unlike the columns above, itemId and timeTrackId have no null fallback: a null or a
            // non-long value makes the unboxing throw.
            ItemId = (long) row["itemId"];
            TimeTrackId = (long)row["timeTrackId"];
        }

        public int TokenId { get; set; }

        public int UserRef { get; set; }

        public string UserName { get; set; }

        public string Workflow { get; set; }

        public string WorkflowDN { get; set; }

        public string Transition { get; set; }

        public string TransitionDN { get; set; }

        public string Status { get; set; }

        public DateTime TransitionTime { get; set; }

        public int PreviousOwner { get; set; }

        public int CurrentOwner { get; set; }

        public string PreviousPlace { get; set; }

        public string CurrentPlace { get; set; }

        public string PreviousWfVersion { get; set; }

        public string CurrentWfVersion { get; set; }

        public string AdditionalInfo { get; set; }

        public bool IsAutoTransition { get; set; }

        public int Id { get; set; }

        public long ItemId { get; set; }

        public long TimeTrackId { get; set; }

        /// <summary>
        /// Reads the column twice, and a non-null value must be a boxed int or the cast throws.
        /// </summary>
        private int GetInt(DataRowMobile row, string column)
        {
            return row[column] == null ? 0 : (int)row[column];
        }

        /// <summary>
        /// Null stays null, so these string properties can be null rather than empty.
        /// </summary>
        private string GetString(DataRowMobile row, string column)
        {
            return row[column] == null ? null : (string)row[column];
        }
    }
}
