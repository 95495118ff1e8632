using System;
using System.Runtime.Serialization;
using Central.Mobile.Main.Utilities;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Ui.Checklists
{
    // One answer to one checklist question: a row of the content table "survey_response".
    // Columns: survey_response_detail_id (long), survey_type_id (int), section_id (int), question_id (int),
    //   option_id (int), item_ref (int), workflow (string), text_response (string), int_response (int),
    //   datetime_response (DateTime, DatabaseHelpers.GetDatabaseMinDate() when there is no date).
    // A question answered with several options (a multiple-selection list) has one row per selected option.
    [DataContract]
    public class SurveyResponse
    {
        [DataMember] public long SurveyResponseDetailId { get; set; }

        [DataMember] public int SurveyTypeId { get; set; }

        [DataMember] public int SectionId { get; set; }

        [DataMember] public int QuestionId { get; set; }

        [DataMember] public int OptionId { get; set; }

        [DataMember] public int ItemRef { get; set; }

        [DataMember] public string Workflow { get; set; }

        [DataMember] public string Text { get; set; } = string.Empty;

        [DataMember] public int Int { get; set; }

        [DataMember] public DateTime DateTime { get; set; } = DatabaseHelpers.GetDatabaseMinDate();

        public SurveyResponse(DataRowMobile row)
        {
            SurveyResponseDetailId = row.GetValue("survey_response_detail_id", 0L);
            SurveyTypeId = row.GetValue("survey_type_id", 0);
            SectionId = row.GetValue("section_id", 0);
            QuestionId = row.GetValue("question_id", 0);
            OptionId = row.GetValue("option_id", 0);
            ItemRef = row.GetValue("item_ref", 0);
            Workflow = row.GetValue("workflow", string.Empty);
            Text = row.GetValue("text_response", string.Empty);
            Int = row.GetValue("int_response", 0);
            DateTime = row.GetValue("datetime_response", DatabaseHelpers.GetDatabaseMinDate());
        }

        // An empty response to the question, for the item (itemRef, workflow) the checklist belongs to
        public SurveyResponse(long detailId, int itemRef, string workflow, SurveyQuestion q)
        {
            SurveyResponseDetailId = detailId;
            ItemRef = itemRef;
            Workflow = workflow;
            SurveyTypeId = q?.Section?.Type?.Id ?? 0;
            SectionId = q?.Section?.Id ?? 0;
            QuestionId = q?.Id ?? 0;
        }

        public void AddToTable(DataTableMobile table)
        {
            DataRowMobile row = new DataRowMobile(table);
            row["survey_response_detail_id"] = SurveyResponseDetailId;
            row["survey_type_id"] = SurveyTypeId;
            row["section_id"] = SectionId;
            row["question_id"] = QuestionId;
            row["option_id"] = OptionId;
            row["item_ref"] = ItemRef;
            row["workflow"] = Workflow ?? string.Empty;
            row["text_response"] = Text ?? string.Empty;
            row["int_response"] = Int;
            row["datetime_response"] = DateTime;
            table.AddRow(row);
        }
    }
}
