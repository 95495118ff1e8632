/*
 * Gets the device position through Xamarin.Essentials. It first tries a fresh fix with a
 * five-second timeout and then falls back to the last known location. The result is wrapped in a
 * PosInfo that holds either coordinates or an error text, and each success is kept in
 * LastLocation. GetLocationTransitionProp serializes a PosInfo to JSON as a workflow property
 * named "location_info"; its parameterless overload runs the lookup first. LocationAccessEnforced
 * combines a cached global config flag with LocationFeatureSupported, which a
 * FeatureNotSupportedException turns off.
 */
using Central.Mobile.Main.Webservices.WorkflowEngine;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Central.Mobile.Main.Utilities
{
    public class Location
    {
        public bool LocationFeatureSupported { get; set; } = true;

        /// <summary>
        /// Null means the config has not been read yet; the getter reads it once and caches the
        /// outcome.
        /// </summary>
        bool? _locationAccessEnforced = null;

        public PosInfo LastLocation { get; private set; } = null;

        public bool LocationAccessEnforced
        {
            get
            {
                if (!_locationAccessEnforced.HasValue)
                {
                    // Set to false before the try, so a missing key or a failed Convert.ToBoolean
                    // caches false and the config is never read again.
                    _locationAccessEnforced = false;

                    try
                    {
                        if (Services.GlobalConfig.ContainsKey("mobile.enforceLocationAccess"))
                            _locationAccessEnforced = Convert.ToBoolean(Services.GlobalConfig["mobile.enforceLocationAccess"]);
                    }
                    catch { }
                }

                // LocationFeatureSupported is checked on every call, so enforcement stops once a
                // lookup has found the feature unsupported, even if the config flag is true.
                return LocationFeatureSupported && _locationAccessEnforced.Value;
            }
        }

        public async Task<PosInfo> GetCurrentPositionInfo()
        {
            String err = String.Empty;

            try
            {
                Xamarin.Essentials.Location position = null, lastKnownPosition = null;

                // Asks for a fresh fix at default accuracy and waits at most five seconds; a null
                // result falls through to the last known location.
                position = await Xamarin.Essentials.Geolocation.GetLocationAsync(new Xamarin.Essentials.GeolocationRequest(Xamarin.Essentials.GeolocationAccuracy.Default, TimeSpan.FromSeconds(5)));

                if (position != null)
                {
                    LastLocation = new PosInfo(true, position, false);
                    return LastLocation;
                }

                lastKnownPosition = await Xamarin.Essentials.Geolocation.GetLastKnownLocationAsync();

                if (lastKnownPosition != null)
                {
                    // isLastKnown is true here so that consumers can tell the position may be
                    // stale.
                    LastLocation = new PosInfo(true, lastKnownPosition, true);
                    return LastLocation;
                }

                err = "No location was returned";
            }
            catch (FeatureNotSupportedException)
            {
                Services.Log.Info("Location", "Unable to get current location - feature not supported on device");
                err = "Location feature not supported on the device";
                // Because this property feeds LocationAccessEnforced, clearing it disables
                // enforcement for the rest of this instance's life.
                LocationFeatureSupported = false; // cache value
            }
            catch (FeatureNotEnabledException)
            {
                Services.Log.Info("Location", "Unable to get current location - feature not enabled on device");
                err = "Location feature not enabled on the device";
            }
            catch (PermissionException pEx)
            {
                Services.Log.Info("Location", "Unable to get current location - no permission: " + pEx.Message);
                err = "Permission not given to retrieve the location";
            }
            catch (Exception ex)
            {
                Services.Log.Info("Location", "Unable to get current location: " + ex.Message);
                err = "An exception occurred when retrieving the location: " + ex.Message;
            }

            // Failures return an unavailable PosInfo carrying the error text and leave
            // LastLocation unchanged, so it still holds the last successful position.
            return new PosInfo(false, null, false, err);
        }

        /// <summary>
        /// A generic workflow engine property that contains lat/lon positions based on hardware only. This should
        /// be the default retrieval method.
        /// </summary>
        public IWorkflowProperty GetLocationTransitionProp(PosInfo location)
        {
            IWorkflowProperty wfp = Services.WorkflowEngine.GetNewWorkflowProperty();
            wfp.Name = "location_info";

            // Ignoring nulls drops the empty coordinate fields, so a failed lookup serializes as
            // {"LocationAvailable":false,"IsLastKnownLocation":false,"Error":"No location was
            // returned"}.
            wfp.Value = JsonConvert.SerializeObject(location,  new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
            
            Services.Log.Debug("Location", "Location Info: " + wfp.Value);

            return wfp;
        }

        public async Task<IWorkflowProperty> GetLocationTransitionProp()
        {
            // The lookup is handed to Services.Util.BeginInvokeOnMainThreadAsync, and the PosInfo
            // it yields is then serialized.
            PosInfo location = await Services.Util.BeginInvokeOnMainThreadAsync(async () => await GetCurrentPositionInfo());
            return GetLocationTransitionProp(location);
        }

        public string LocationAccessRequiredMessage()
        {
            // Falls back to "Your employer" when the global config has no client id.
            string clientName = "Your employer";
            if (Services.GlobalConfig.ContainsKey("application.clientId"))
            {
                clientName = Services.GlobalConfig["application.clientId"];
            }

            string locationSettingsEnabled = "";
            // iOS users are pointed to Location Services under Privacy; every other platform gets
            // the generic wording.
            if (Xamarin.Forms.Device.RuntimePlatform == "iOS")
            {
                locationSettingsEnabled = "Location Services are enabled (under Privacy) and that the Torretor Mobile app has Location access granted.";
            }
            else
            {
                locationSettingsEnabled = "Location is enabled and that the Torretor Mobile app has Location access granted.";
            }

            return $"{clientName} has restricted access to the Torretor Mobile app for users without Location access enabled. Please allow Location access to continue.\n\n" +
                $"If you do not see the prompt, you will need to open your phone's settings and ensure {locationSettingsEnabled}";
        }

        public class PosInfo
        {
            public PosInfo(bool isAvailable, Xamarin.Essentials.Location position, bool isLastKnown, string error = "")
            {
                // On failure only LocationAvailable and Error are set, position may be null, and
                // the nullable coordinate fields stay null.
                if (!isAvailable)
                {
                    LocationAvailable = false;
                    Error = error;
                    return;
                }

                LocationAvailable = true;
                IsLastKnownLocation = isLastKnown;
                Latitude = position.Latitude;
                Longitude = position.Longitude;
                // A missing accuracy is stored as 0, and the timestamp is converted to a UTC
                // DateTime.
                Accuracy = position.Accuracy ?? 0;
                Timestamp = position.Timestamp.UtcDateTime;
                Error = error;
            }

            public bool LocationAvailable { get; set; }
            public bool IsLastKnownLocation { get; set; }
            public double? Latitude { get; set; }
            public double? Longitude { get; set; }
            public double? Accuracy { get; set; }
            public DateTime? Timestamp { get; set; }
            public string Error { get; set; }
        }
    }
}
