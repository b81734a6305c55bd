namespace PEPWSCommon
{
    /// <summary>
    /// A plugin that handles the PEP messages of one command and application.
    /// </summary>
    public interface IPEPWSPluginInterface
    {
        string CommandID();

        string ApplicationID();

        /// <summary>
        /// Adds the plugin's own data to a PEP message before it is uploaded.
        /// </summary>
        /// <returns>Whether or not the message should be uploaded.</returns>
        bool SupplementData(PEPData pepData);

        /// <summary>
        /// Receives the response of the PEP web service to an upload.
        /// </summary>
        void PostUploadCallback(string response);
    }
}
