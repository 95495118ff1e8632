/*
 * Custom view that also receives survey links and a task yielding survey types, so survey data can
 * be supplied while still loading.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui.Checklists;

namespace Central.Mobile.Main.Ui.CustomViewInitialisers
{
    public interface IChecklistCustomView : ICustomView
    {
        void SetSurveyDataTask(Task<List<SurveyType>> surveyDataTask);
        void SetSurveyLinks(List<SurveyLink> surveys);
    }
}
