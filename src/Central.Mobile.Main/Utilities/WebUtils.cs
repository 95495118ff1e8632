/*
 * Opens fixed help and news pages in the device browser, and finds the configured news link. It
 * detects news changes by comparing a stamp fetched from that link with the one saved last time.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using static Central.Mobile.Main.Database.DbClasses;

namespace Central.Mobile.Main.Utilities
{
    public class WebUtils
    {
        private static string NEWS_URL = "http://help.example/doku.php?id=news:news&noSearch&noLogin&noSide&hideHeader";
        private static string HELP_URL = "http://help.example/doku.php?id=mobile:overview";

        public static void OpenNewsPage()
        {
            Device.OpenUri(new Uri(NEWS_URL));
        }

        public static void OpenHelpPage()
        {
            Device.OpenUri(new Uri(HELP_URL));
        }

        public static void OpenInBrowser(string url)
        {
            Device.OpenUri(new Uri(url));
        }

        /// <summary>
        /// Returns the first ext_news link, or the one whose id equals mobile.newsLinkId when that
        /// config is set and parses to a non-zero value. It falls back to a default link when
        /// nothing matches or the table read fails.
        /// </summary>
        public static DesktopLink GetMobileNewsUrl()
        {
            int urlId = 0;
            if (Services.GlobalConfig.ContainsKey("mobile.newsLinkId"))
            {
                int.TryParse(Services.GlobalConfig["mobile.newsLinkId"], out urlId);
            }

            using (var conn = Services.Database.GetConnection())
            {
                try
                {
                    foreach (var dl in conn.Table<DesktopLink>())
                    {
                        // The type compare ignores case. An id of 0 means any ext_news link is
                        // accepted.
                        if (dl.Type.ToLower() == "ext_news" && (urlId == 0 || dl.Id == urlId))
                        {
                            return dl;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Services.Log.Error("WebUtils", "Error getting news page link: " + ex);
                }

                return new DesktopLink() { Name = "Latest News", Url = NEWS_URL };
            }
        }

        /// <summary>
        /// Returns true and saves the new stamp only when a non-empty stamp was fetched and it
        /// differs from the stored one. A failed fetch gives an empty stamp and therefore false.
        /// </summary>
        public static async Task<bool> CheckNewsUpdate()
        {
            var currentMd5 = await GetNewsStamp(GetMobileNewsUrl().Url);
            var storedMd5 = Services.Loader.GetString(string.Empty, "news_stamp");
            if (!string.IsNullOrEmpty(currentMd5) && !storedMd5.Equals(currentMd5))
            {
                Services.Loader.SaveString("news_stamp", currentMd5);
                return true;
            }
            return false;
        }

        private static async Task<string> GetNewsStamp(string url)
        {
            try
            {
                // Adds do=export_md5 with "&" when the URL already has a query and with "?"
                // otherwise. The response body is used as the stamp.
                WebResponse webResponse = await WebRequest.Create(url + (url.Contains("?") ? "&" : "?") + "do=export_md5").GetResponseAsync();
                using (var streamReader = new StreamReader(webResponse.GetResponseStream()))
                {
                    return streamReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Services.Log.Error("WebUtils", "Check for news failed: " + ex);
                return string.Empty;
            }
        }
    }
}
