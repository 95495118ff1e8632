/*
 * Moves attachment files between the device and the portal over one shared HttpClient. Downloads
 * block the caller: the body, or an ERROR text built from a failed status, is written to the
 * destination file, and ValidateServerResponseByFilepath later reads the file's start to tell a
 * file from an error. Uploads post the whole file with Basic authentication from the current login
 * and succeed only when the trimmed reply is exactly OK.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Central.Mobile.Main.Utilities
{
    // Files to and from the Central file system over HTTP: Upload.ashx (the login's credentials) and Download.ashx (an auth code).
    // The server answers a failure as text that starts with "ERROR".
    public class HttpAttachmentHelper : IAttachmentHelper
    {
        /// <summary>
        /// One client is shared by every instance and call, so connections are reused.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        private static string Portal => $"{Services.CentralInstance.Protocol}://{Services.CentralInstance.ServerAddress}/CentralPortal/";

        public void DownloadFile(string authCode, int tokenId, string sourceFilename, string destFilename)
        {
            // Both values are escaped, so a file name with spaces or an ampersand stays one query
            // parameter.
            var url = $"{Portal}Download.ashx?authcode={Uri.EscapeDataString(authCode)}&file={Uri.EscapeDataString(sourceFilename)}";
            // The body, or "ERROR: <status>" where a failed status brings no "ERROR" of its own: it lands in the file, where validation finds it.
            var bytes = Task.Run(async () =>
            {
                using (var response = await Http.GetAsync(url).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    // Example: a 404 whose body is an HTML page becomes "ERROR: 404 Not Found",
                    // while a 500 whose body already starts with ERROR is kept as sent.
                    return response.IsSuccessStatusCode || Encoding.UTF8.GetString(body).StartsWith("ERROR") ? body : Encoding.UTF8.GetBytes($"ERROR: {(int)response.StatusCode} {response.ReasonPhrase}");
                }
            }).GetAwaiter().GetResult();
            // WriteAllBytes fails on a missing folder, so the folder is created first; a bare file
            // name has an empty directory part, for which CreateDirectory throws.
            Directory.CreateDirectory(Path.GetDirectoryName(destFilename));
            File.WriteAllBytes(destFilename, bytes);
        }

        public async Task<bool> UploadFile(string sourcePath, string destPath, ProgressDelegate progressCallback = null)
        {
            // The whole file is held in memory and sent as one body.
            var bytes = File.ReadAllBytes(sourcePath);
            var token = Services.DataAccess.AuthenticationTokenValue;
            using (var request = new HttpRequestMessage(HttpMethod.Post, $"{Portal}Upload.ashx?path={Uri.EscapeDataString(destPath)}") { Content = new ByteArrayContent(bytes) })
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{token.UserName}:{token.Password}")));
                using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    // Progress is reported once, as complete, after the response has arrived
                    // rather than while sending.
                    progressCallback?.Invoke(bytes.Length, bytes.Length);
                    var ok = ValidateServerResponse(await response.Content.ReadAsStringAsync().ConfigureAwait(false), out var message);
                    if (!ok)
                    {
                        Services.Log.Warning("HttpAttachmentHelper", $"Upload of {destPath} failed: {message}");
                    }
                    return ok;
                }
            }
        }

        public bool ValidateServerResponseByFilepath(string filePath, out string response)
        {
            // Only the first 512 bytes are read, which is enough to see the ERROR prefix; a
            // missing file fails with its own message.
            var head = new byte[512];
            var text = "ERROR: nothing downloaded";
            if (File.Exists(filePath))
            {
                using (var stream = File.OpenRead(filePath))
                {
                    // Read may return fewer bytes than asked, and only those are decoded.
                    text = Encoding.UTF8.GetString(head, 0, stream.Read(head, 0, head.Length));
                }
            }
            response = text.StartsWith("ERROR") ? text : "";
            // Success means an empty response text, so a file whose start is not ERROR passes,
            // even an empty file.
            return response == "";
        }

        public bool ValidateServerResponse(string serverResponse, out string response)
        {
            response = serverResponse ?? "";
            // " OK\r\n" passes but "ok" fails, because the comparison is case-sensitive; a null
            // reply gives an empty response and false.
            return response.Trim() == "OK";
        }
    }
}
