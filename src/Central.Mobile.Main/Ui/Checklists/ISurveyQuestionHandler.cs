/*
 * Contract for a survey question's view handler. It exposes the question, its descriptor,
 * visibility and loaded responses. GetResponses fetches stored responses for an item ref, workflow
 * and response detail id, and LoadResponse applies a single response. FinishedLoading receives
 * whether any responses were found, while IsResponded and IsAnswerChanged report the answer state.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Central.Mobile.Main.Ui.ViewElements;
using Central.Mobile.Main.Database;
using Central.Mobile.Main.Utilities;

namespace Central.Mobile.Main.Ui.Checklists
{
    public interface ISurveyQuestionHandler
    {
        ViewDescriptor Descriptor { get; }
        bool IsResponded { get; }
        SurveyQuestion Question { get; }
        bool SurveyQuestionVisible { get; }
        List<SurveyResponse> LoadedResponses { get; }
        long ResponseDetailId { get; }

        List<SurveyResponse> GetResponses(int itemRef, string workflowId, long responseDetailId);
        void LoadResponse(SurveyResponse response);
        void FinishedLoading(bool hadResponses);
        IDataSource GetDataSource();
        bool IsAnswerChanged();
    }
}
