using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Ui.Checklists
{
    // One filled-in checklist of an item (a task, or an asset for an inspection): a row of the content table
    // "survey_response_detail"; its answers are the "survey_response" rows with survey_response_detail_id = id.
    // Columns: id (long), survey_type_id (int), item_ref (int), workflow (string), user_ref (int),
    //   display_form (string), task_token_id (int, the task of an asset inspection, else 0),
    //   inspection_result (int, AssetInspection.PassFailResult), work_log_id (long, 0 when the checklist is kept
    //   across work logs), time_stamp (DateTime, UTC, when created), modified_date (DateTime, UTC).
    [DataContract]
    public class SurveyResponseDetail
    {
        [DataMember] public long Id { get; set; }

        [DataMember] public int SurveyTypeId { get; set; }

        [DataMember] public int ItemRef { get; set; }

        [DataMember] public string Workflow { get; set; }

        [DataMember] public int UserRef { get; set; }

        [DataMember] public string DisplayForm { get; set; }

        [DataMember] public int TaskTokenId { get; set; }

        [DataMember] public int InspectionResult { get; set; }

        [DataMember] public long WorklogId { get; set; }

        [DataMember] public DateTime TimeStamp { get; set; } = DateTime.UtcNow;

        [DataMember] public DateTime ModifiedDate { get; set; } = DateTime.UtcNow;

        [DataMember] public List<SurveyResponse> Responses { get; set; }

        public static SurveyResponseDetail FromDbRow(DataRowMobile fromRow, List<SurveyResponse> responses)
        {
            return new SurveyResponseDetail
            {
                Id = fromRow.GetValue("id", 0L),
                SurveyTypeId = fromRow.GetValue("survey_type_id", 0),
                ItemRef = fromRow.GetValue("item_ref", 0),
                Workflow = fromRow.GetValue("workflow", string.Empty),
                UserRef = fromRow.GetValue("user_ref", 0),
                DisplayForm = fromRow.GetValue("display_form", string.Empty),
                TaskTokenId = fromRow.GetValue("task_token_id", 0),
                InspectionResult = fromRow.GetValue("inspection_result", 0),
                WorklogId = fromRow.GetValue("work_log_id", 0L),
                TimeStamp = fromRow.GetValue("time_stamp", DateTime.UtcNow),
                ModifiedDate = fromRow.GetValue("modified_date", DateTime.UtcNow),
                Responses = responses
            };
        }

        public void AddToTable(DataTableMobile table)
        {
            DataRowMobile row = new DataRowMobile(table);
            row["id"] = Id;
            row["survey_type_id"] = SurveyTypeId;
            row["item_ref"] = ItemRef;
            row["workflow"] = Workflow ?? string.Empty;
            row["user_ref"] = UserRef;
            row["display_form"] = DisplayForm ?? string.Empty;
            row["task_token_id"] = TaskTokenId;
            row["inspection_result"] = InspectionResult;
            row["work_log_id"] = WorklogId;
            row["time_stamp"] = TimeStamp;
            row["modified_date"] = ModifiedDate;
            table.AddRow(row);
        }
    }
}
