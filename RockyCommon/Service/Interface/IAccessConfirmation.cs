namespace RockyCommon.Service.Interface
{
    /// <summary>
    /// Provides a mechanical interface for access confirmation (e.g., passwords).
    /// </summary>
    public interface IAccessConfirmation
    {

        /// <summary>
        /// Determines if the access is correct or incorrect.
        /// </summary>
        /// <param name="message">The field to match to.</param>
        /// <returns>Returns a value indicating whether or not the access is either granted or denied.</returns>
        bool IsAccessGranted(string message);

    }

}
