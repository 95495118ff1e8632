/*
 * Shows a link to a form report whose id comes from the view descriptor's FormReportId binding.
 * PreInitialise reads that id. The name and file name are looked up lazily in the local FormReport
 * table and cached. ShouldShow hides the element when no display name is found.
 */
using Central.Mobile.Main.Ui.Persistance;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Ui.ViewElements;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.Data;
using System.Threading.Tasks;
using System.Linq;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class FormReportViewElementBehaviour : ViewElementBehaviour
    {
        #region Unique part
        /// <summary>
        /// Stays -1 when the binding text does not parse as an integer.
        /// </summary>
        public int FormReportId { get; set; } = -1;

        private string _reportName;
        public string FormReportName
        {
            get
            {
                // Only a non-empty name is cached, so a missing report or a blank name runs the
                // query again on every read.
                if (string.IsNullOrEmpty(_reportName))
                {
                    using (var cn = Services.Database.GetConnection())
                    {
                        var report = cn.Table<FormReport>().Where(r => r.Id == FormReportId).FirstOrDefault();
                        if (report != null)
                        {
                            _reportName = report.DisplayName;
                        }
                    }
                }

                return _reportName;
            }
        }

        private string _reportFileName;
        public string FormReportFileName
        {
            get
            {
                // Cached the same way as the name, using a separate query.
                if (string.IsNullOrEmpty(_reportFileName))
                {
                    using (var cn = Services.Database.GetConnection())
                    {
                        var report = cn.Table<FormReport>().Where(r => r.Id == FormReportId).FirstOrDefault();
                        if (report != null)
                        {
                            _reportFileName = report.FileName;
                        }
                    }
                }

                return _reportFileName;
            }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Reading FormReportName here may query the database.
        /// </summary>
        public override bool ShouldShow()
        {
            return !string.IsNullOrEmpty(FormReportName);
        }

        public override bool HasClick()
        {
            return true;
        }

        public override async Task<bool> ShouldClick()
        {
            return true;
        }
        #endregion

        #region Lifecycle

        protected override void PreInitialise()
        {
            if (int.TryParse(Descriptor.GetBinding(ViewDescriptor.BindingType.FormReportId).Element, out int id))
            {
                FormReportId = id;
            }
        }
        #endregion

    }


}
