/*
 * Holds the app's shared services and cached lookup tables on one process-wide instance, reached
 * through static properties. Each static property reads or writes a field of Services.Instance, so
 * Instance must be assigned before any of them is used, and replacing Instance replaces every
 * service at once. Four reference tables (categorisation items, categorisation types, billing
 * categories and cost centre codes) are loaded from the local database on first read and kept
 * until ClearCache drops them. Those loaders go through the Database property, so it must be set
 * before their first use.
 */
using System.Collections.Generic;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Utilities;
using Central.Mobile.Main.Utilities.DeviceSpecific;
using Central.Mobile.Main.Webservices.ContentEngine;

namespace Central.Mobile.Main
{
    // This class is just a big holder class for all of our member variables
    public class Services
    {
        /// <summary>
        /// The single backing object for every static accessor below; while it is null, any of
        /// those accessors throws NullReferenceException.
        /// </summary>
        public static Services Instance;

        /// <summary>
        /// Pass-through accessors like this one store nothing themselves; the value lives in the
        /// matching private field of Instance.
        /// </summary>
        public static Analytics Analytics
        {
            get { return Instance._analytics; }
            set { Instance._analytics = value; }
        }
        public static Location Location
        {
            get { return Instance._location; }
            set { Instance._location = value; }
        }

        public static Clock Clock
        {
            get { return Instance._clock; }
            set { Instance._clock = value; }
        }

        /// <summary>
        /// Lazily filled cache: the first get copies every CategorisationItem row into a new list,
        /// and later gets return that same list object until ClearCache runs.
        /// </summary>
        public static List<CategorisationItem> CategorisationItems
        {
            get
            {
                // A null field is the only signal to reload, so an empty table gives an empty list
                // that stays cached instead of being queried again.
                if (Instance._categorisationItems == null)
                {
                    var categorisationItems = new List<CategorisationItem>();
                    // Database here is the static LocalDb property of this class, and the
                    // connection is disposed as soon as the rows are copied.
                    using (var conn = Database.GetConnection())
                    {
                        // Enumerating conn.Table<T>() reads the whole table with no filter, so the
                        // cached list mirrors the table as it was at first access.
                        foreach (var item in conn.Table<CategorisationItem>())
                        {
                            categorisationItems.Add(item);
                        }
                    }
                    // Assigned only after the full read, so an exception during the query leaves
                    // the field null and the next get tries again.
                    Instance._categorisationItems = categorisationItems;
                }
                // All callers receive the same list reference, so an Add or Remove by one caller
                // is seen by every other caller until the cache is cleared.
                return Instance._categorisationItems;
            }
        }

        /// <summary>
        /// Same load-once pattern as CategorisationItems, over the CategorisationType table.
        /// </summary>
        public static List<CategorisationType> CategorisationTypes
        {
            get
            {
                if (Instance._categorisationTypes == null)
                {
                    var categorisationTypes = new List<CategorisationType>();
                    using (var conn = Database.GetConnection())
                    {
                        foreach (var item in conn.Table<CategorisationType>())
                        {
                            categorisationTypes.Add(item);
                        }
                    }
                    Instance._categorisationTypes = categorisationTypes;
                }
                return Instance._categorisationTypes;
            }
        }

        /// <summary>
        /// Same load-once pattern, reading the BillingCategories table; the property and its row
        /// type share a name.
        /// </summary>
        public static List<BillingCategories> BillingCategories
        {
            get
            {
                if (Instance._billingCategories == null)
                {
                    var billingCategories = new List<BillingCategories>();
                    using (var conn = Database.GetConnection())
                    {
                        foreach (var item in conn.Table<BillingCategories>())
                        {
                            billingCategories.Add(item);
                        }
                    }
                    Instance._billingCategories = billingCategories;
                }
                return Instance._billingCategories;
            }
        }

        /// <summary>
        /// Same load-once pattern, reading every CostCentreCode row.
        /// </summary>
        public static List<CostCentreCode> CostCentreCodes
        {
            get
            {
                if (Instance._costCentreCodes == null)
                {
                    var costCentreCodes = new List<CostCentreCode>();
                    using (var conn = Database.GetConnection())
                    {
                        foreach (var code in conn.Table<CostCentreCode>())
                        {
                            costCentreCodes.Add(code);
                        }
                    }
                    Instance._costCentreCodes = costCentreCodes;
                }
                return Instance._costCentreCodes;
            }
        }

        public static IAttachmentHelper AttachmentHelper
        {
            get { return Instance._attachmentHelper; }
            set { Instance._attachmentHelper = value; }
        }
        public static CentralInstance CentralInstance
        {
            get { return Instance._centralInstance; }
            set { Instance._centralInstance = value; }
        }
        public static ContentEngineMobile ContentEngine
        {
            get { return Instance._contentEngine; }
            set { Instance._contentEngine = value; }
        }
        public static Webservices.CrmDataAccess.CrmDataAccess CrmDataAccess
        {
            get { return Instance._crmDataAccess; }
            set { Instance._crmDataAccess = value; }
        }

        public static Webservices.DataAccess.DataAccessMobile DataAccess
        {
            get { return Instance._dataAccess; }
            set { Instance._dataAccess = value; }
        }
        public static Webservices.MiscData.MiscDataMobile MiscDataAccess
        {
            get { return Instance._miscData; }
            set { Instance._miscData = value; }
        }

        public static Webservices.WorkflowEngine.WorkflowEngineMobile WorkflowEngine
        {
            get { return Instance._workflowEngine; }
            set { Instance._workflowEngine = value; }
        }

        public static Ui.CustomViewInitialisers.CustomViewFactory CustomViewFactory
        {
            get { return Instance._customViewFactory; }
            set { Instance._customViewFactory = value; }
        }

        public static DataHelper DataHelper
        {
            get { return Instance._dataHelper; }
            set { Instance._dataHelper = value; }
        }
        public static DeviceInfo DeviceInfo
        {
            get { return Instance._deviceInfo; }
            set { Instance._deviceInfo = value; }
        }
        public static IFileHelper FileHelper
        {
            get { return Instance._fileHelper; }
            set { Instance._fileHelper = value; }
        }

        public static Ui.FormActionFactory FormActionFactory
        {
            get { return Instance._formActionFactory; }
            set { Instance._formActionFactory = value; }
        }
        /// <summary>
        /// The setter stores the dictionary reference itself, so whatever dictionary is assigned is
        /// shared with all readers, not copied.
        /// </summary>
        public static Dictionary<string, string> GlobalConfig
        {
            get { return Instance._globalConfig; }
            set { Instance._globalConfig = value; }
        }
        public static Utilities.AppLifecycle.IDataLoader Loader
        {
            get { return Instance._loader; }
            set { Instance._loader = value; }
        }
        public static Log Log
        {
            get { return Instance._log; }
            set { Instance._log = value; }
        }

        public static ModalLoadingDisplayFactory ModalLoadingDisplayFactory
        {
            get { return Instance._modalLoadingDisplayFactory; }
            set { Instance._modalLoadingDisplayFactory = value; }
        }

        public static IOfflineIndicator OfflineIndicator
        {
            get { return Instance._offlineIndicator; }
            set { Instance._offlineIndicator = value; }
        }

        /// <summary>
        /// The local database that the four cached lookup lists read from; it must be set before
        /// any of them is first read.
        /// </summary>
        public static Database.LocalDb Database
        {
            get { return Instance._localDb; }
            set { Instance._localDb = value; }
        }

        public static ThreadingHelper ThreadingHelper
        {
            get { return Instance._threadingHelper; }
            set { Instance._threadingHelper = value; }
        }
        public static TimerFactory TimerFactory
        {
            get { return Instance._timerFactory; }
            set { Instance._timerFactory = value; }
        }
        public static MiscUtils Util
        {
            get { return Instance._util; }
            set { Instance._util = value; }
        }
        public static IWorkflowObjectFactory WorkflowObjectFactory
        {
            get { return Instance._workflowObjectFactory; }
            set { Instance._workflowObjectFactory = value; }
        }

        public static IMobileBarcodeScannerFactory MobileBarcodeScannerFactory
        {
            get { return Instance._barcodeScannerFactory; }
            set { Instance._barcodeScannerFactory = value; }
        }

        /// <summary>
        /// Backing fields for the static accessors; the four List fields are the only ones that are
        /// also filled lazily and reset by ClearCache.
        /// </summary>
        private Analytics _analytics;
        private IAttachmentHelper _attachmentHelper;
        private List<BillingCategories> _billingCategories;
        private List<CategorisationItem> _categorisationItems;
        private List<CategorisationType> _categorisationTypes;
        private CentralInstance _centralInstance;
        private ContentEngineMobile _contentEngine;
        private List<CostCentreCode> _costCentreCodes;
        private Central.Mobile.Main.Webservices.CrmDataAccess.CrmDataAccess _crmDataAccess;
        private Ui.CustomViewInitialisers.CustomViewFactory _customViewFactory;
        private Webservices.DataAccess.DataAccessMobile _dataAccess;
        private DataHelper _dataHelper;
        private DeviceInfo _deviceInfo;
        private IFileHelper _fileHelper;
        private Ui.FormActionFactory _formActionFactory;
        private Dictionary<string, string> _globalConfig;
        private IMobileBarcodeScannerFactory _barcodeScannerFactory;
        private Utilities.AppLifecycle.IDataLoader _loader;
        private Location _location;
        private Log _log;
        private Webservices.MiscData.MiscDataMobile _miscData;
        private Central.Mobile.Main.Utilities.ModalLoadingDisplayFactory _modalLoadingDisplayFactory;
        private IOfflineIndicator _offlineIndicator;
        private ThreadingHelper _threadingHelper;
        private TimerFactory _timerFactory;
        private MiscUtils _util;
        private Webservices.WorkflowEngine.WorkflowEngineMobile _workflowEngine;
        private IWorkflowObjectFactory _workflowObjectFactory;
        private Database.LocalDb _localDb;
        private Clock _clock;

        /// <summary>
        /// Drops the four cached lookup lists so that the next read of each property reloads from
        /// the database. References that callers already hold keep the old data, and the service
        /// fields are left as they are. Being an instance method, it is called on
        /// Services.Instance.
        /// </summary>
        public void ClearCache()
        {
            _categorisationItems = null;
            _categorisationTypes = null;
            _billingCategories = null;
            _costCentreCodes = null;
        }
    }
}
