using System;
using System.ServiceModel;
using ELLEDEX.Monitor.Types;

namespace ELLEDEX.Monitor.CommandHandlers.Communication
{
    /// <summary>
    /// What the service asks of a user agent; every call is one-way, answers come back through
    /// ILocalUserServer.
    /// </summary>
    public interface ILocalUserServerCallback
    {
        [OperationContract(IsOneWay = true)]
        void Stop();

        [OperationContract(IsOneWay = true)]
        void ForwardCommand(Guid id, Request request);

        [OperationContract(IsOneWay = true)]
        void SendMessage(string title, string message);

        [OperationContract(IsOneWay = true)]
        void RunScript(AutomationAdHocScriptData scriptData, AutomationExecuteAdHocScriptParameters parameters);

        [OperationContract(IsOneWay = true)]
        void StopScript(AutomationStopAdHocExecutionParameters parameters);

        [OperationContract(IsOneWay = true)]
        void SetUserConfirmationEvent(AsyncOperation<UserConfirmDialogSettings> operation);
    }
}
