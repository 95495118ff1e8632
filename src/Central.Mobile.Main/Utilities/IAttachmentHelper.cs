using System.Threading.Tasks;

namespace Central.Mobile.Main.Utilities {
    /// <summary>
    /// This class defines an interface for filesystem interaction with the Central database
    /// </summary>
    public interface IAttachmentHelper {
        /// <summary>
        /// This function uses the Central webservices to download an attachment from the Central filesystem.
        /// </summary>
        /// <param name="authCode">The authentication code for Central filesystem access. Contains the tenant database name.</param>
        /// <param name="tokenId">The token ID of the attachment.</param>
        /// <param name="sourceFilename">The path of the file on the Central file system.</param>
        /// <param name="destFilename">The local path for the saved file.</param>
        void DownloadFile(string authCode, int tokenId, string sourceFilename, string destFilename);

        /// <summary>
        /// This function uses the Central webservices to upload an attachment to the Central filesystem.
        /// </summary>
        /// <param name="sourcePath">The local path of the file to be uploaded.</param>
        /// <param name="destPath">The path of the file on the Central filesystem.</param>
        /// <param name="progressCallback">A delegate which gets run with information on the progress of the upload.</param>
        /// <returns>Whether the upload was sucessful.</returns>
        Task<bool> UploadFile(string sourcePath, string destPath, ProgressDelegate progressCallback = null);

        /// <summary>
        /// Same contract as ValidateServerResponse, except the reply to check is given by a file
        /// path rather than as text.
        /// </summary>
        bool ValidateServerResponseByFilepath(string filePath, out string response);
        /// <summary>
        /// Returns whether the server reply is valid. C# requires every out parameter to be
        /// assigned before a normal return, so response is always set, whichever way validation
        /// goes.
        /// </summary>
        bool ValidateServerResponse(string serverResponse, out string response);
    }
}
