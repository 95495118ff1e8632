/*
 * Looks up survey_response_detail rows by work log id or by task token id together with a survey
 * type id, returning the first matching row's id, or 0 when no row matches.
 */
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Ui.Toolkit;
using Central.Mobile.Main.Utilities;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using NodaTime;
using NodaTime.Extensions;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui
{
	internal class Survey
	{
		public static string SURVEY_RESPONSE_TABLE = "survey_response";
		public static string SURVEY_RESPONSE_DETAIL_TABLE = "survey_response_detail";

		/// <summary>
		/// surveyTypeId must be above zero to match, so the default of 0 always returns 0; the
		/// boxed Equals only matches a cell holding a long of equal value.
		/// </summary>
		public static long GetDetailIdByWorkLogId(IDataSetMobile contentData, long workLogId, int surveyTypeId = 0)
		{
			DataRowMobile matchingDetailRow = null;
			foreach (var row in contentData[Survey.SURVEY_RESPONSE_DETAIL_TABLE].Rows)
			{
				if (workLogId.Equals(row["work_log_id"]) && surveyTypeId > 0 && surveyTypeId.Equals(row["survey_type_id"]))
				{
					matchingDetailRow = row;
					break;
				}
			}
			if (matchingDetailRow == null) return 0;
			return (long)matchingDetailRow["id"];
		}

		/// <summary>
		/// As in the work log lookup, a match needs a positive survey type id and, through boxed
		/// Equals, an int cell of equal value.
		/// </summary>
		public static long GetDetailIdByTaskTokenId(IDataSetMobile contentData, int taskTokenId, int surveyTypeId = 0)
		{
			DataRowMobile matchingDetailRow = null;
			foreach (var row in contentData[Survey.SURVEY_RESPONSE_DETAIL_TABLE].Rows)
			{
				if (taskTokenId.Equals(row["task_token_id"]) && surveyTypeId > 0 && surveyTypeId.Equals(row["survey_type_id"]))
				{
					matchingDetailRow = row;
					break;
				}
			}
			if (matchingDetailRow == null) return 0;
			return (long)matchingDetailRow["id"];
		}
	}
}
