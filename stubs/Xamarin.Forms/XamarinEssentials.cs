// Stand-in for Xamarin.Essentials: main thread (the host's main loop), permissions (granted), GPS (Host.Gps),
// connectivity (Internet) and the camera/photo picker (Host questions "camera"/"photo" answered with a file path).
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        public static bool IsMainThread => SynchronizationContext.Current == Host.MainContext;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
            {
                action();
            }
            else
            {
                Host.Invoke(action);
            }
        }

        public static Task InvokeOnMainThreadAsync(Action action) => InvokeOnMainThreadAsync(() =>
        {
            action();
            return Task.FromResult(true);
        });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func) => InvokeOnMainThreadAsync(() => Task.FromResult(func()));
        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => InvokeOnMainThreadAsync(async () =>
        {
            await funcTask();
            return true;
        });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            if (IsMainThread)
            {
                return funcTask();
            }
            var tcs = new TaskCompletionSource<T>();
            Host.Invoke(async () =>
            {
                try
                {
                    tcs.SetResult(await funcTask());
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });
            return tcs.Task;
        }
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public static class Permissions
    {
        public abstract class BasePermission
        {
        }

        public class LocationWhenInUse : BasePermission
        {
        }

        public class LocationAlways : BasePermission
        {
        }

        public class Camera : BasePermission
        {
        }

        public class StorageRead : BasePermission
        {
        }

        public class StorageWrite : BasePermission
        {
        }

        /// <summary>
        /// Both always report Granted without asking, unlike Xamarin.Essentials, which checks or
        /// prompts for the platform permission.
        /// </summary>
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() => Task.FromResult(PermissionStatus.Granted);
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() => Task.FromResult(PermissionStatus.Granted);
    }

    public class FeatureNotEnabledException : InvalidOperationException
    {
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
    }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message)
        {
        }
    }

    public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

    public class GeolocationRequest
    {
        public GeolocationRequest()
        {
        }

        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
            DesiredAccuracy = accuracy;
            Timeout = timeout;
        }

        public GeolocationAccuracy DesiredAccuracy { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            Timestamp = DateTimeOffset.UtcNow;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Accuracy { get; set; }
        public double? Altitude { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync() => GetLocationAsync();
        public static Task<Location> GetLocationAsync(GeolocationRequest request) => GetLocationAsync();
        /// <summary>
        /// The request, with its accuracy and timeout, is ignored and Accuracy is fixed at 5; the
        /// last known location is the current host fix, not a cached one.
        /// </summary>
        public static Task<Location> GetLocationAsync() => Task.FromResult(Host.Gps is var (lat, lon) ? new Location(lat, lon) { Accuracy = 5 } : null);
    }

    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public static class Connectivity
    {
        /// <summary>
        /// Fixed at Internet, unlike the library, which reports the current connection.
        /// </summary>
        public static NetworkAccess NetworkAccess => NetworkAccess.Internet;
    }

    public class FileResult
    {
        public FileResult(string fullPath)
        {
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
        }

        public string FullPath { get; }
        public string FileName { get; set; }
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class MediaPickerOptions
    {
        public string Title { get; set; }
    }

    public static class MediaPicker
    {
        /// <summary>
        /// Always true here; the library reports whether the device can take photos.
        /// </summary>
        public static bool IsCaptureSupported => true;
        public static Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null) => Pick("camera", options);
        public static Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) => Pick("photo", options);

        static async Task<FileResult> Pick(string kind, MediaPickerOptions options)
        {
            var path = await Host.Ask(kind, options?.Title ?? kind, "File path");
            return string.IsNullOrWhiteSpace(path) ? null : new FileResult(path.Trim());
        }
    }
}
