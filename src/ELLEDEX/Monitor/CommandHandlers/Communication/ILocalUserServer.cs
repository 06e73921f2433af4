using System.ServiceModel;
using ELLEDEX.Monitor.Types;

namespace ELLEDEX.Monitor.CommandHandlers.Communication
{
    /// <summary>
    /// The service the user agents call; an agent registers again within 15 seconds to stay known.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ILocalUserServerCallback))]
    public interface ILocalUserServer
    {
        [OperationContract]
        void RegisterUserAgent(LocalUserAgent userAgent);

        [OperationContract]
        void UnregisterUserAgent(string userAgentIdentifier);

        [OperationContract]
        void ReportStatus(TrackableCommandOutcome outcome);

        [OperationContract]
        void SetRunScriptResult(AutomationAdHocExecutionResult result);

        [OperationContract]
        void SetUserConfirmation(AsyncOperation<bool> operation);
    }
}
