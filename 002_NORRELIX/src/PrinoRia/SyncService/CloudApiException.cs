/*
 * Raised by ApiClient when the online ordering API cannot be reached, answers with an error status
 * or answers with something other than a JSON object. Its message never carries the connection
 * secret, so OnlineOrderingSyncWorker may store and show it as it is.
 */
using System;

namespace PrinoRia.SyncService
{
    internal sealed class CloudApiException : Exception
    {
        public CloudApiException(string message) : base(message) { }
        public CloudApiException(string message, Exception innerException) : base(message, innerException) { }
    }
}
