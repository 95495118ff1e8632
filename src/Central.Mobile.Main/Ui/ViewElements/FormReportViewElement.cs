/*
 * Shows the element name and the behaviour's report name. A tap reads the report's format from the
 * local database off the UI thread, using "pdf" when none is stored, gets a link for the token in
 * that format and opens it on the device.
 */
using System;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;
using static Central.Mobile.Main.Database.DbClasses;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // FormReport: the report's name; a tap opens the report for the token, in the report's own format.
    public class FormReportViewElement : TitledViewElement<FormReportViewElementBehaviour>
    {
        protected override void RefreshViews()
        {
            TitleLabel.Text = Descriptor.Name;
            TextLabel.Text = Behaviour.FormReportName;
        }

        protected override async Task OnClick()
        {
            var id = Behaviour.FormReportId;
            var token = Context.GetWorkflowObject().GetToken();
            // The id and token are read before Task.Run, on the calling thread.
            var url = await Task.Run(() =>
            {
                using (var connection = Services.Database.GetConnection())
                {
                    var format = connection.Table<FormReport>().Where(r => r.Id == id).FirstOrDefault()?.Format;
                    return Services.Util.GetFormReportLink(id, string.IsNullOrEmpty(format) ? "pdf" : format, token);
                }
            });
            // When there is no link, nothing is opened.
            if (!string.IsNullOrEmpty(url))
            {
                Device.OpenUri(new Uri(url));
            }
        }
    }
}
