/*
 * Runs a get-variable automation command: a handler chosen by the command's action type runs on
 * its own task while a loop posts a heartbeat status to the server every minute. If the server
 * answers that the command must not continue, the handler is cancelled and the method returns
 * without reporting anything. Otherwise the outcome is posted as a final status through a retry
 * loop with growing delays: the serialized variable on success, or the error message on failure.
 * The two cancellation sources link the parts, since the handler's finally block stops the
 * heartbeat and the heartbeat can cancel the handler.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ELLEDEX.Monitor.CommandHandlers.Automation.GetVariableHandlers;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation;
using ELLEDEX.Monitor.Types.Automation.AgentActionStatus;
using ELLEDEX.Monitor.Types.Automation.AgentCommandParameters;
using Newtonsoft.Json;
using GetVariableParameters = ELLEDEX.Monitor.Types.Automation.AgentCommandParameters.GetVariable;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.Handlers
{
    [CommandHandler(Command.GetVariable)]
    public class GetVariable : CommandAsyncHandlerBase<GetVariableParameters>
    {
        public GetVariable(ILifetimeScope scope)
        {
            GeneralScope = scope;
        }

        /// <summary>
        /// Interval in which status will be sent to the server (notifying of the command being all-right).
        /// </summary>
        private static readonly TimeSpan TimeoutTimeSpan = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Parent scope from which one child scope is opened per command.
        /// </summary>
        protected ILifetimeScope GeneralScope { get; set; }

        protected override async Task HandleAsync(GetVariableParameters parameters, ICommandService commandService)
        {
            using (var innerCommandCancellationTokenSource = new CancellationTokenSource())
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                // StartNew with an async lambda yields a Task<Task<T>>; Unwrap returns the inner
                // task, so awaiting it waits for the handler to finish rather than only for it to
                // start.
                var workflowVariable = TaskExtensions.Unwrap(Task.Factory.StartNew(async () =>
                {
                    try
                    {
                        using (var scope = GeneralScope.BeginLifetimeScope(builder =>
                        {
                            // ExternallyOwned keeps the child scope from disposing the command
                            // service when the scope is disposed.
                            builder.RegisterInstance(commandService).As<ICommandService>().ExternallyOwned();
                        }))
                        {
                            var handler = scope.ResolveKeyed<GetVariableHandlerBase>(parameters.ActionType) ??
                                throw new ArgumentException($"there is not registered handler for GetVariableActionType {parameters.ActionType}");
                            return await handler.HandleAsync(parameters, innerCommandCancellationTokenSource.Token);
                        }
                    }
                    finally
                    {
                        // Ends the heartbeat loop whether the handler returned, threw or was
                        // cancelled.
                        timeoutCancellationTokenSource.Cancel();
                    }
                }, innerCommandCancellationTokenSource.Token));

                // Because SendStatusEveryMinute contains no await, this call runs its loop on the
                // current thread and returns only after the handler finishes or the server asks to
                // stop.
                var statusTask = SendStatusEveryMinute(parameters.Identifier, commandService, timeoutCancellationTokenSource.Token);

                // True means the server refused continuation, so the handler is told to stop.
                if (await statusTask)
                    innerCommandCancellationTokenSource.Cancel();

                Action commandResult = null;
                try
                {
                    // Awaiting rethrows any exception from the handler, which the catch blocks
                    // below turn into a result.
                    await workflowVariable; // will throw outer exception
                    commandResult = () => {
                        SetAutomationWorkflowActionStatus(commandService, parameters.Identifier, true, JsonConvert.SerializeObject(workflowVariable.Result));
                    };
                }
                catch (OperationCanceledException)
                {
                    // A cancellation caused by the server's stop request ends the command without
                    // a final status; any other cancellation propagates.
                    if (innerCommandCancellationTokenSource.IsCancellationRequested)
                        return; // nothing to do, command handling wasn't completed, someone other needs to do it.
                    throw;
                }
                catch (Exception ex)
                {
                    commandResult = () => {
                        // The inner exception's message is preferred when there is one.
                        SetAutomationWorkflowActionStatus(commandService, parameters.Identifier, false, (ex.InnerException ?? ex)?.Message);
                        commandService.Trace($"Error while handling GetVariable({parameters.Identifier}):{ex.InnerException ?? ex}");
                    };
                }

                // Reaching this line means one of the two branches above assigned commandResult.
                await RepeatUntilSucceeds(parameters, commandService, commandResult);
            }
        }

        private async Task RepeatUntilSucceeds(GetVariableParameters parameters, ICommandService commandService, Action action)
        {
            // Ten attempts at most; after the last failure the action is dropped with only the
            // logged errors.
            const int maxNumOfCalls = 10;
            for (int i = 0; i < maxNumOfCalls; i++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex)
                {
                    LogError(ex, parameters.Identifier, commandService);

                    var tcs = new TaskCompletionSource<bool>();
                    // Waits 2^i seconds capped at 120 before the next try: 1, 2, 4, …, 64 seconds,
                    // then 120 from i = 7 (128 capped).
                    using (var timer = new Timer(s => tcs.SetResult(false), null, (int)(1000 * Math.Min(120, Math.Pow(2, i))), Timeout.Infinite))
                        await tcs.Task;
                }
            }
        }

        private async Task<bool> SendStatusEveryMinute(string workFlowActionId, ICommandService commandService, CancellationToken cancellationToken)
        {
            // WaitOne returns true as soon as the token is cancelled and false after a full
            // minute, so the first heartbeat goes out one minute after start and one follows every
            // minute after that.
            while (!cancellationToken.WaitHandle.WaitOne(TimeoutTimeSpan))
                try
                {
                    // With no outcome or result, this status serves only as a heartbeat, and the
                    // server's reply decides whether to go on.
                    var statusResponse = SetAutomationWorkflowActionStatus(commandService, workFlowActionId);

                    if (!statusResponse.AllowContinue)
                    {
                        commandService.Trace($"{nameof(GetVariable)}:Server return that {workFlowActionId} must stop the command");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // A failed heartbeat is logged and the loop keeps running.
                    LogError(ex, workFlowActionId, commandService);
                }

            return false;
        }

        private SetAgentActionStatusResponse SetAutomationWorkflowActionStatus(ICommandService commandService, string workFlowActionId, bool? outcome = null, string result = null)
        {
            var parameters = new SetAgentActionStatusParameters
            {
                ActionType = SetAgentActionStatusType.Get,
                Identifier = workFlowActionId,
                Outcome = outcome,
                Result = result
            };

            // A new server communication service is taken and disposed for each status call.
            using (var service = commandService.GetServerCommunicationService())
                return service.SetAutomationWorkflowActionStatus(parameters);
        }

        private void LogError(Exception ex, string identifier, ICommandService commandService)
        {
            commandService.Trace($"{nameof(GetVariable)}:Error when setting status for {identifier}: {ex}");
        }
    }
}
