/*
 * Keeps a table of connected user agents, each registered with a timestamp and the duplex callback
 * channel of the calling WCF client. It relays commands from the service to those agents, and
 * forwards their reports to the delegates subscribed through the event accessors. A lookup by
 * identifier also acts as the expiry check: an entry last registered 15 seconds or more ago is
 * removed, and the unregistered event is raised on a background task. Most broadcast operations
 * copy the identifier list under the table's lock, look each agent up again, and call its callback
 * outside the lock, so a failure on one client does not stop the rest. Tray icon defaults come
 * from runtime settings; they are pushed to each newly registered agent and to every agent
 * whenever they change.
 */
namespace ELLEDEX.Monitor.CommandHandlers.Communication
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;
    using System.Threading.Tasks;

    using ELLEDEX.Monitor.Types;
    using ELLEDEX.Monitor.Types.RebootPrompt;
    using ELLEDEX.Monitor.Types.Unexpected.Collect;

    /// <summary>
    /// Handles communication between the Service and the User Agents
    /// </summary>
    public partial class LocalServer : ILocalServerInternal, ILocalServer, IDisposable
    {
        /// <summary>
        /// Whether the tray icon should be enabled/disabled by default
        /// </summary>
        private bool defaultTrayIconVisibility;

        /// <summary>
        /// Whether the tray icon should be custom loaded
        /// </summary>
        private bool defaultCustomTrayIcon = true;

        /// <summary>
        /// Hash of the custom tray icon last applied
        /// </summary>
        private string trayIconHash = string.Empty;

        /// <summary>
        /// The registered User Agents, keyed by their identifier
        /// </summary>
        private Hashtable userAgents = new Hashtable();

        /// <summary>
        /// Backing fields for the custom event accessors below. Each holds a combined multicast
        /// delegate, or null when nothing is subscribed. Most public methods check these fields for
        /// null, or use a null-conditional call, before invoking them.
        /// </summary>
        private ILocalServerInternal.RequestSupportDelegate _OnRequestSupport;

        private ILocalServerInternal.SendChatMessageDelegate _OnSendChatMessage;

        private ILocalServerInternal.SendCtrlAltDeleteDelegate _OnSendCtrlAltDelete;

        private ILocalServerInternal.OnRemoteControlAccessChangeDelegate _OnRemoteControlAccessChange;

        private ILocalServerInternal.ReportErrorsDelegate _OnReportErrors;

        private ILocalServerInternal.UnexpectedDelegate _OnUnexpected;

        private ILocalServerInternal.RemoteControlReportEventDelegate _OnRemoteControlReportEvent;

        private ILocalServerInternal.OnRemoteControlConnectionSuccessDelegate _OnRemoteControlConnectionSuccess;

        /// <summary>
        /// Raised from a thread-pool task by UnregisterUserAgent, so its subscribers run away from
        /// the thread that removed the agent.
        /// </summary>
        private ILocalServerInternal.UserAgentUnregisteredtEventDelegate _OnUserAgentUnregistered;

        private ILocalServerInternal.RebootPromptActionSelectedDelegate _OnRebootPromptActionSelected;

        /// <summary>
        /// Raised synchronously by RegisterUserAgent, and only for an identifier that was not
        /// already in the table.
        /// </summary>
        private ILocalServerInternal.RemoteControlUserAgentRegisteredDelegate _OnUserAgentRegistered;

        private ILocalServerInternal.SessionEndingDelegate _OnSessionEnding;

        /// <summary>
        /// Initializes the tray icon defaults from the runtime settings.
        /// </summary>
        public LocalServer(IRuntimeSettings runtimeSettings)
        {
            // Both defaults are read once here, which replaces the field initializer. Later
            // changes arrive through EnableDisableTrayIcon and DefaultCustomTrayIcon, and each
            // newly registered agent receives whatever values are current at that moment.
            this.defaultTrayIconVisibility = runtimeSettings.EnableSystemTrayIcon;
            this.defaultCustomTrayIcon = runtimeSettings.UseCustomTrayIcon;
        }

        /// <summary>
        /// Event related to ticket creation
        /// </summary>
        public event ILocalServerInternal.RequestSupportDelegate OnRequestSupport
        {
            // Subscribing uses a compare-and-swap loop instead of a lock. A new combined delegate
            // is built from a snapshot and stored only if the field still holds that snapshot.
            // Delegates are immutable, so if a concurrent subscriber changes the field in between,
            // the exchange fails and the loop retries with the newer value; without that check one
            // of the two subscriptions would be lost.
            add
            {
                ILocalServerInternal.RequestSupportDelegate current;
                ILocalServerInternal.RequestSupportDelegate snapshot;
                ILocalServerInternal.RequestSupportDelegate updated;
                current = this._OnRequestSupport;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.RequestSupportDelegate)Delegate.Combine(snapshot, value);
                    // CompareExchange returns the value the field held before the call. When that
                    // equals the snapshot, this thread's update was stored and the loop ends.
                    current = Interlocked.CompareExchange(ref this._OnRequestSupport, updated, snapshot);
                }
                while (current != snapshot);
            }
            // Removal uses the same retry loop. Delegate.Remove drops the last matching occurrence
            // of the handler and yields null once the list is empty, which is what the null checks
            // elsewhere rely on. Removing a handler that was never added leaves the list
            // unchanged.
            remove
            {
                ILocalServerInternal.RequestSupportDelegate current;
                ILocalServerInternal.RequestSupportDelegate snapshot;
                ILocalServerInternal.RequestSupportDelegate updated;
                current = this._OnRequestSupport;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.RequestSupportDelegate)Delegate.Remove(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnRequestSupport, updated, snapshot);
                }
                while (current != snapshot);
            }
        }

        /// <summary>
        /// Event related to Send Chat Message
        /// </summary>
        public event ILocalServerInternal.SendChatMessageDelegate OnSendChatMessage
        {
            // Uses the same lock-free add and remove pattern. Subscribers return a bool, which
            // SendChatMessageFromUserAgent passes back to the agent.
            add
            {
                ILocalServerInternal.SendChatMessageDelegate current;
                ILocalServerInternal.SendChatMessageDelegate snapshot;
                ILocalServerInternal.SendChatMessageDelegate updated;
                current = this._OnSendChatMessage;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.SendChatMessageDelegate)Delegate.Combine(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnSendChatMessage, updated, snapshot);
                }
                while (current != snapshot);
            }
            remove
            {
                ILocalServerInternal.SendChatMessageDelegate current;
                ILocalServerInternal.SendChatMessageDelegate snapshot;
                ILocalServerInternal.SendChatMessageDelegate updated;
                current = this._OnSendChatMessage;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.SendChatMessageDelegate)Delegate.Remove(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnSendChatMessage, updated, snapshot);
                }
                while (current != snapshot);
            }
        }

        /// <summary>
        /// Event related to Send CtrlAltDelete
        /// </summary>
        public event ILocalServerInternal.SendCtrlAltDeleteDelegate OnSendCtrlAltDelete
        {
            // DoSendCtrlAltDelete invokes these subscribers with no arguments.
            add
            {
                ILocalServerInternal.SendCtrlAltDeleteDelegate current;
                ILocalServerInternal.SendCtrlAltDeleteDelegate snapshot;
                ILocalServerInternal.SendCtrlAltDeleteDelegate updated;
                current = this._OnSendCtrlAltDelete;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.SendCtrlAltDeleteDelegate)Delegate.Combine(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnSendCtrlAltDelete, updated, snapshot);
                }
                while (current != snapshot);
            }
            remove
            {
                ILocalServerInternal.SendCtrlAltDeleteDelegate current;
                ILocalServerInternal.SendCtrlAltDeleteDelegate snapshot;
                ILocalServerInternal.SendCtrlAltDeleteDelegate updated;
                current = this._OnSendCtrlAltDelete;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.SendCtrlAltDeleteDelegate)Delegate.Remove(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnSendCtrlAltDelete, updated, snapshot);
                }
                while (current != snapshot);
            }
        }

        /// <summary>
        /// Event that is fired when Remote Control is disabled/enabled.
        /// </summary>
        public event ILocalServerInternal.OnRemoteControlAccessChangeDelegate OnRemoteControlAccessChange
        {
            // ChangeRemoteControlAccess forwards its disabled flag to these subscribers.
            add
            {
                ILocalServerInternal.OnRemoteControlAccessChangeDelegate current;
                ILocalServerInternal.OnRemoteControlAccessChangeDelegate snapshot;
                ILocalServerInternal.OnRemoteControlAccessChangeDelegate updated;
                current = this._OnRemoteControlAccessChange;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.OnRemoteControlAccessChangeDelegate)Delegate.Combine(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnRemoteControlAccessChange, updated, snapshot);
                }
                while (current != snapshot);
            }
            remove
            {
                ILocalServerInternal.OnRemoteControlAccessChangeDelegate current;
                ILocalServerInternal.OnRemoteControlAccessChangeDelegate snapshot;
                ILocalServerInternal.OnRemoteControlAccessChangeDelegate updated;
                current = this._OnRemoteControlAccessChange;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.OnRemoteControlAccessChangeDelegate)Delegate.Remove(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnRemoteControlAccessChange, updated, snapshot);
                }
                while (current != snapshot);
            }
        }

        /// <summary>
        /// Event that is fired when a User Agent reports errors.
        /// </summary>
        public event ILocalServerInternal.ReportErrorsDelegate OnReportErrors
        {
            // ReportErrors invokes these handlers inside a try block, so an exception from a
            // subscriber is traced instead of reaching the reporting agent.
            add
            {
                ILocalServerInternal.ReportErrorsDelegate current;
                ILocalServerInternal.ReportErrorsDelegate snapshot;
                ILocalServerInternal.ReportErrorsDelegate updated;
                current = this._OnReportErrors;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.ReportErrorsDelegate)Delegate.Combine(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnReportErrors, updated, snapshot);
                }
                while (current != snapshot);
            }
            remove
            {
                ILocalServerInternal.ReportErrorsDelegate current;
                ILocalServerInternal.ReportErrorsDelegate snapshot;
                ILocalServerInternal.ReportErrorsDelegate updated;
                current = this._OnReportErrors;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.ReportErrorsDelegate)Delegate.Remove(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnReportErrors, updated, snapshot);
                }
                while (current != snapshot);
            }
        }

        /// <summary>
        /// Subscribers decide the bool that ReportUnexpected sends back to the agent. The accessors
        /// use the same retry loop as the other events.
        /// </summary>
        public event ILocalServerInternal.UnexpectedDelegate OnUnexpected
        {
            add
            {
                ILocalServerInternal.UnexpectedDelegate current;
                ILocalServerInternal.UnexpectedDelegate snapshot;
                ILocalServerInternal.UnexpectedDelegate updated;
                current = this._OnUnexpected;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.UnexpectedDelegate)Delegate.Combine(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnUnexpected, updated, snapshot);
                }
                while (current != snapshot);
            }
            remove
            {
                ILocalServerInternal.UnexpectedDelegate current;
                ILocalServerInternal.UnexpectedDelegate snapshot;
                ILocalServerInternal.UnexpectedDelegate updated;
                current = this._OnUnexpected;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.UnexpectedDelegate)Delegate.Remove(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnUnexpected, updated, snapshot);
                }
                while (current != snapshot);
            }
        }

        /// <summary>
        /// Event that is fired when Remote Control has an event to report
        /// </summary>
        public event ILocalServerInternal.RemoteControlReportEventDelegate OnRemoteControlReportEvent
        {
            // RemoteControlReportEventRequest feeds this event and invokes it without a try block,
            // so a subscriber's exception propagates to the caller of that method.
            add
            {
                ILocalServerInternal.RemoteControlReportEventDelegate current;
                ILocalServerInternal.RemoteControlReportEventDelegate snapshot;
                ILocalServerInternal.RemoteControlReportEventDelegate updated;
                current = this._OnRemoteControlReportEvent;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.RemoteControlReportEventDelegate)Delegate.Combine(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnRemoteControlReportEvent, updated, snapshot);
                }
                while (current != snapshot);
            }
            remove
            {
                ILocalServerInternal.RemoteControlReportEventDelegate current;
                ILocalServerInternal.RemoteControlReportEventDelegate snapshot;
                ILocalServerInternal.RemoteControlReportEventDelegate updated;
                current = this._OnRemoteControlReportEvent;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.RemoteControlReportEventDelegate)Delegate.Remove(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnRemoteControlReportEvent, updated, snapshot);
                }
                while (current != snapshot);
            }
        }

        /// <summary>
        /// Event that is fired when Remote Control reports a successful connection
        /// </summary>
        public event ILocalServerInternal.OnRemoteControlConnectionSuccessDelegate OnRemoteControlConnectionSuccess
        {
            // RemoteControlReportConnectionSuccess passes the remote-control session identifier,
            // the Windows session id and the console flag straight through.
            add
            {
                ILocalServerInternal.OnRemoteControlConnectionSuccessDelegate current;
                ILocalServerInternal.OnRemoteControlConnectionSuccessDelegate snapshot;
                ILocalServerInternal.OnRemoteControlConnectionSuccessDelegate updated;
                current = this._OnRemoteControlConnectionSuccess;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.OnRemoteControlConnectionSuccessDelegate)Delegate.Combine(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnRemoteControlConnectionSuccess, updated, snapshot);
                }
                while (current != snapshot);
            }
            remove
            {
                ILocalServerInternal.OnRemoteControlConnectionSuccessDelegate current;
                ILocalServerInternal.OnRemoteControlConnectionSuccessDelegate snapshot;
                ILocalServerInternal.OnRemoteControlConnectionSuccessDelegate updated;
                current = this._OnRemoteControlConnectionSuccess;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.OnRemoteControlConnectionSuccessDelegate)Delegate.Remove(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnRemoteControlConnectionSuccess, updated, snapshot);
                }
                while (current != snapshot);
            }
        }

        /// <summary>
        /// Event that is fired when a User Agent is unregistered
        /// </summary>
        public event ILocalServerInternal.UserAgentUnregisteredtEventDelegate OnUserAgentUnregistered
        {
            // Handlers receive only the identifier. By the time they run, the entry is already
            // gone from the table, so looking the agent up again returns null.
            add
            {
                ILocalServerInternal.UserAgentUnregisteredtEventDelegate current;
                ILocalServerInternal.UserAgentUnregisteredtEventDelegate snapshot;
                ILocalServerInternal.UserAgentUnregisteredtEventDelegate updated;
                current = this._OnUserAgentUnregistered;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.UserAgentUnregisteredtEventDelegate)Delegate.Combine(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnUserAgentUnregistered, updated, snapshot);
                }
                while (current != snapshot);
            }
            remove
            {
                ILocalServerInternal.UserAgentUnregisteredtEventDelegate current;
                ILocalServerInternal.UserAgentUnregisteredtEventDelegate snapshot;
                ILocalServerInternal.UserAgentUnregisteredtEventDelegate updated;
                current = this._OnUserAgentUnregistered;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.UserAgentUnregisteredtEventDelegate)Delegate.Remove(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnUserAgentUnregistered, updated, snapshot);
                }
                while (current != snapshot);
            }
        }

        /// <summary>
        /// Event that is fired when a Reboot Prompt has been responded to.
        /// </summary>
        public event ILocalServerInternal.RebootPromptActionSelectedDelegate OnRebootPromptActionSelected
        {
            // RebootPromptActionSelected raises this event only while the reporting agent is still
            // registered and not expired.
            add
            {
                ILocalServerInternal.RebootPromptActionSelectedDelegate current;
                ILocalServerInternal.RebootPromptActionSelectedDelegate snapshot;
                ILocalServerInternal.RebootPromptActionSelectedDelegate updated;
                current = this._OnRebootPromptActionSelected;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.RebootPromptActionSelectedDelegate)
                        Delegate.Combine(snapshot, value);

                    current = Interlocked.CompareExchange(ref this._OnRebootPromptActionSelected, updated, snapshot);
                }
                while (current != snapshot);
            }
            remove
            {
                ILocalServerInternal.RebootPromptActionSelectedDelegate current;
                ILocalServerInternal.RebootPromptActionSelectedDelegate snapshot;
                ILocalServerInternal.RebootPromptActionSelectedDelegate updated;
                current = this._OnRebootPromptActionSelected;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.RebootPromptActionSelectedDelegate)Delegate.Remove(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnRebootPromptActionSelected, updated, snapshot);
                }
                while (current != snapshot);
            }
        }

        /// <summary>
        /// Event that is fired when a User Agent is registered
        /// </summary>
        public event ILocalServerInternal.RemoteControlUserAgentRegisteredDelegate OnUserAgentRegistered
        {
            // Handlers receive the full UserAgent, already stored with its callback channel. They
            // run on the registering thread after the tray icon defaults have been pushed to the
            // client.
            add
            {
                ILocalServerInternal.RemoteControlUserAgentRegisteredDelegate current;
                ILocalServerInternal.RemoteControlUserAgentRegisteredDelegate snapshot;
                ILocalServerInternal.RemoteControlUserAgentRegisteredDelegate updated;
                current = this._OnUserAgentRegistered;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.RemoteControlUserAgentRegisteredDelegate)Delegate.Combine(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnUserAgentRegistered, updated, snapshot);
                }
                while (current != snapshot);
            }
            remove
            {
                ILocalServerInternal.RemoteControlUserAgentRegisteredDelegate current;
                ILocalServerInternal.RemoteControlUserAgentRegisteredDelegate snapshot;
                ILocalServerInternal.RemoteControlUserAgentRegisteredDelegate updated;
                current = this._OnUserAgentRegistered;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.RemoteControlUserAgentRegisteredDelegate)Delegate.Remove(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnUserAgentRegistered, updated, snapshot);
                }
                while (current != snapshot);
            }
        }

        /// <summary>
        /// Event that is fired when the user session is ending
        /// </summary>
        public event ILocalServerInternal.SessionEndingDelegate OnSessionEnding
        {
            // ReportSessionEnding passes the session id through; no table entry is removed at that
            // point.
            add
            {
                ILocalServerInternal.SessionEndingDelegate current;
                ILocalServerInternal.SessionEndingDelegate snapshot;
                ILocalServerInternal.SessionEndingDelegate updated;
                current = this._OnSessionEnding;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.SessionEndingDelegate)Delegate.Combine(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnSessionEnding, updated, snapshot);
                }
                while (current != snapshot);
            }
            remove
            {
                ILocalServerInternal.SessionEndingDelegate current;
                ILocalServerInternal.SessionEndingDelegate snapshot;
                ILocalServerInternal.SessionEndingDelegate updated;
                current = this._OnSessionEnding;
                do
                {
                    snapshot = current;
                    updated = (ILocalServerInternal.SessionEndingDelegate)Delegate.Remove(snapshot, value);
                    current = Interlocked.CompareExchange(ref this._OnSessionEnding, updated, snapshot);
                }
                while (current != snapshot);
            }
        }

        /// <summary>
        /// Gets a count of User Agents.
        /// </summary>
        public int UserAgentsCount
        {
            get
            {
                // Read without taking the lock. It counts every stored entry, including agents
                // past the 15-second limit that no lookup has purged yet.
                return this.userAgents.Count;
            }
        }

        /// <summary>
        /// Method used to register a user agent.
        /// </summary>
        public void RegisterUserAgent(UserAgent userAgent)
        {
            // Nothing to register
            if (userAgent == null)
            {
                return;
            }

            // Decided under the lock but acted on after it, so the tray-icon calls to the client
            // and the registered event do not hold up other threads waiting on the table.
            bool isNew = false;

            // A repeat registration with a known identifier replaces the stored object and
            // refreshes its timestamp, which keeps the agent inside the 15-second window checked
            // by GetRegisteredUserAgent. OperationContext.Current is only set during a WCF
            // operation, so this method has to be called from a service call.
            lock (this.userAgents.SyncRoot)
            {
                // This is a 'new' user agent registration
                isNew = !this.userAgents.ContainsKey(userAgent.Identifier);

                // Enrich with some data
                userAgent.LastReplyDateTime = DateTime.Now;

                // Keep the callback channel of the calling client
                userAgent.Callback =
                    OperationContext.Current.GetCallbackChannel<ILocalServerCallback>();

                // Insert/update the entry - timestamp included
                this.userAgents[userAgent.Identifier] = userAgent;
            }

            // Only first registrations receive the current tray defaults. A re-registering agent
            // keeps whatever it was last sent, and later changes reach it through
            // EnableDisableTrayIcon and DefaultCustomTrayIcon. Exceptions from these client calls
            // are not caught and reach the registering caller.
            if (isNew)
            {
                // Tray icon visible/hidden
                if (this.defaultTrayIconVisibility)
                {
                    userAgent.Callback.SetTrayIconVisible();
                }
                else
                {
                    userAgent.Callback.SetTrayIconHidden();
                }

                // Custom Tray Icon enabled/disabled
                if (this.defaultCustomTrayIcon)
                {
                    userAgent.Callback.SetTrayIconToCustom();
                }
                else
                {
                    userAgent.Callback.SetTrayIconToDefault();
                }

                Trace("Client [" + userAgent.Identifier + "] registered.");

                // Exceptions thrown by subscribers are not caught here. They propagate to the
                // registering caller after the agent has already been stored.
                if (null != this._OnUserAgentRegistered)
                {
                    this._OnUserAgentRegistered(userAgent);
                }
            }
        }

        /// <summary>
        /// Gets the client.
        /// </summary>
        public UserAgent GetRegisteredUserAgent(string userAgentIdentifier)
        {
            // The lookup doubles as expiry: an entry whose last registration is 15 seconds or more
            // in the past is removed and reported as absent. For example, after registering at
            // t=0, a lookup at t=14.9 s returns the agent, while one at t=15 s unregisters it and
            // returns null. The nested UnregisterUserAgent call takes the same SyncRoot lock
            // again, which Monitor allows on the owning thread.
            lock (this.userAgents.SyncRoot)
            {
                if (this.userAgents.ContainsKey(userAgentIdentifier))
                {
                    UserAgent agent = (UserAgent)this.userAgents[userAgentIdentifier];

                    // A null value stored under a known key is removed the same way as an expired
                    // entry.
                    if (agent == null)
                    {
                        this.UnregisterUserAgent(userAgentIdentifier);
                        return null;
                    }

                    DateTime lastTime = agent.LastReplyDateTime;
                    TimeSpan tick = DateTime.Now - lastTime;

                    if (tick.TotalSeconds < 15)
                    {
                        return agent;
                    }

                    // Enough time has passed - unregister the User Agent
                    this.UnregisterUserAgent(userAgentIdentifier);
                    return null;
                }
            }

            // Unknown identifiers end here without changing the table.
            return null;
        }

        /// <summary>
        /// Gets the user agent for an active console (user) session
        /// </summary>
        public UserAgent GetRegisteredUserAgentByActiveConsoleSession()
        {
            // Returns the first stored agent flagged as a console session, in the Hashtable's
            // unspecified order. It skips the 15-second expiry check that GetRegisteredUserAgent
            // applies.
            lock (this.userAgents.SyncRoot)
            {
                foreach (var userAgent in this.userAgents.Values)
                {
                    UserAgent agent = (UserAgent)userAgent;
                    if (agent.IsConsoleSession)
                    {
                        return agent;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Unregisters the client.
        /// </summary>
        public void UnregisterUserAgent(string userAgentIdentifier)
        {
            lock (this.userAgents.SyncRoot)
            {
                if (this.userAgents.ContainsKey(userAgentIdentifier))
                {
                    // The session id is read before removal so that the trace line can report it.
                    int sessionId = ((UserAgent)this.userAgents[userAgentIdentifier]).SessionId;

                    // Remove it
                    this.userAgents.Remove(userAgentIdentifier);

                    Trace(
                        string.Format(
                            "User Agent [identifier: {0}, sessionId: {1}] unregistered.",
                            userAgentIdentifier, 
                            sessionId));

                    // In a background thread, call the OnUserAgentUnregistered event...
                    Task.Factory.StartNew(() =>
                    {
                        // The unregistered event is raised on a thread-pool task, so subscribers
                        // never run while this lock is held. Any exception is traced with its
                        // message only.
                        try
                        {
                            this._OnUserAgentUnregistered(userAgentIdentifier);
                        }
                        catch (Exception ex)
                        {
                            Trace(ex.Message);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Gets the screenshot from first active user session
        /// </summary>
        public byte[] GetDefaultScreenshot()
        {
            // Walks a copy of the identifiers and returns the screenshot of the first agent that
            // is registered, unexpired and IsActive. Because the table is a Hashtable, which agent
            // comes first is not defined.
            List<string> userAgentIdentifiers = this.GetAllRegisteredUserAgentIdentifiers();

            foreach (var clientId in userAgentIdentifiers)
            {
                UserAgent userAgent = this.GetRegisteredUserAgent(clientId);
                if (userAgent != null && userAgent.IsActive)
                {
                    // GetScreenshot repeats the lookup, so an agent that expires in between yields
                    // null rather than another agent's image.
                    return this.GetScreenshot(userAgent.Identifier);
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the screenshot.
        /// </summary>
        public byte[] GetScreenshot(string userAgentIdentifier)
        {
            if (userAgentIdentifier == null)
            {
                return null;
            }

            // Any exception from the lookup or the client call is traced in full and becomes a
            // null result. Null is also returned for an unknown agent or one without a callback.
            try
            {
                UserAgent userAgent = this.GetRegisteredUserAgent(userAgentIdentifier);

                if ((userAgent == null) || (userAgent.Callback == null))
                {
                    return null;
                }

                return userAgent.Callback.GetScreenshot();
            }
            catch (Exception ex)
            {
                Trace(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Check all user-agents for probable timeouts, and auto-unregister them
        /// </summary>
        public void ClearExpiredUserAgents()
        {
            // Expiry is a side effect of lookup, so touching each identifier once purges every
            // agent older than 15 seconds. The return values are discarded.
            List<string> userAgentIdentifiers = this.GetAllRegisteredUserAgentIdentifiers();

            foreach (var userAgentIdentifier in userAgentIdentifiers)
            {
                this.GetRegisteredUserAgent(userAgentIdentifier);
            }
        }

        /// <summary>
        /// Asks each live agent to stop and then removes it from the table, which also raises the
        /// unregistered event. Expired agents are removed by the lookup itself without a Stop call.
        /// An exception from one agent is swallowed so the rest are still processed; if Stop
        /// throws, that agent stays registered.
        /// </summary>
        public void StopAllUserAgents()
        {
            List<string> userAgentIdentifiers = this.GetAllRegisteredUserAgentIdentifiers();

            foreach (var userAgentIdentifier in userAgentIdentifiers)
            {
                try
                {
                    UserAgent userAgent = this.GetRegisteredUserAgent(userAgentIdentifier);
                    if ((userAgent != null) && (userAgent.Callback != null))
                    {
                        userAgent.Callback.Stop();
                        this.UnregisterUserAgent(userAgentIdentifier);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// With a null or empty identifier, every registered agent is asked to lock its desktop;
        /// otherwise only the named one is. Failures for any agent are swallowed silently.
        /// </summary>
        public void Lock(string userAgentId = null)
        {
            var userAgentIdentifiers = string.IsNullOrEmpty(userAgentId) 
                ? this.GetAllRegisteredUserAgentIdentifiers() 
                : new List<string> { userAgentId };

            foreach (var userAgentIdentifier in userAgentIdentifiers)
            {
                try
                {
                    UserAgent userAgent = this.GetRegisteredUserAgent(userAgentIdentifier);
                    if ((userAgent != null) && (userAgent.Callback != null))
                    {
                        userAgent.Callback.LockDesktop();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Gets the registered user agents.
        /// </summary>
        /// <returns>the user agents that are still registered</returns>
        public UserAgent[] GetRegisteredUserAgents()
        {
            // Lookups may purge expired entries, so the returned array can be shorter than
            // UserAgentsCount was before the call.
            var ret = new List<UserAgent>();

            var userAgentIdentifiers = this.GetAllRegisteredUserAgentIdentifiers();

            foreach (var userAgentIdentifier in userAgentIdentifiers)
            {
                var userAgent = this.GetRegisteredUserAgent(userAgentIdentifier);
                if (userAgent != null)
                {
                    ret.Add(userAgent);
                }
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Requests a support ticket to be created.
        /// </summary>
        /// <param name="userAgentIdentifier">
        /// The user agent identifier.
        /// </param>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <returns>
        /// A value indicating whether the ticket was created or not.
        /// </returns>
        public bool RequestSupport(string userAgentIdentifier, SupportRequestNotification parameters)
        {
            try
            {
                // Returns false without any lookup when nothing is subscribed.
                if ((this._OnRequestSupport == null))
                {
                    return false;
                }

                // The machine name comes from the registered agent when one is live. Otherwise an
                // identifier of the form u:NAME supplies it; for example, u:PC-042 gives PC-042.
                // An identifier matching neither case throws, and the catch below traces it and
                // returns false.
                string machineName = this.GetRegisteredUserAgent(userAgentIdentifier)?.Name;

                if (string.IsNullOrWhiteSpace(machineName) && !string.IsNullOrWhiteSpace(userAgentIdentifier) && userAgentIdentifier.StartsWith("u:"))
                {
                    machineName = userAgentIdentifier.Replace("u:", string.Empty);
                }

                if (string.IsNullOrWhiteSpace(machineName))
                {
                    throw new Exception("Unable to create ticket; client is not registered");
                }

                if (_OnRequestSupport != null)
                {
                    // With several subscribers, the value returned is that of the last handler in
                    // the invocation list.
                    return _OnRequestSupport(machineName, parameters);
                }
            }
            catch (Exception ex)
            {
                Trace("RequestSupport." + ex);
            }

            return false;
        }

        /// <summary>
        /// Fires the subscribers without any agent or session context. Exceptions from subscribers
        /// propagate to the caller.
        /// </summary>
        public void DoSendCtrlAltDelete()
        {
            if (this._OnSendCtrlAltDelete != null)
            {
                this._OnSendCtrlAltDelete();
            }
        }

        /// <summary>
        /// Change the Remote Control setting to the value as given.
        /// </summary>
        public void ChangeRemoteControlAccess(bool disabled)
        {
            this._OnRemoteControlAccessChange?.Invoke(disabled);
        }

        /// <summary>
        /// Forwards a chat message only for an agent that is still registered within the 15-second
        /// window. It returns false when there are no subscribers, when the agent is unknown or
        /// expired, and when any exception occurs.
        /// </summary>
        public bool SendChatMessageFromUserAgent(string userAgentIdentifier, string message)
        {
            try
            {
                if (this._OnSendChatMessage != null)
                {
                    UserAgent agent = this.GetRegisteredUserAgent(userAgentIdentifier);
                    if (agent != null)
                    {
                        return this._OnSendChatMessage(userAgentIdentifier, message);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace("SendChatMessageFromUserAgent." + ex);
            }

            return false;
        }

        /// <summary>
        /// Goes through GetConsoleUserAgent, so only a console agent that passes the expiry check
        /// counts.
        /// </summary>
        public bool HasConsoleUserSession()
        {
            UserAgent agent = this.GetConsoleUserAgent();
            return agent != null;
        }

        // in response to a console session redirect finished, the local server should call move form to switch the remote
        // app gui to the correct desktop

        public void MoveMainFormToNewDesktop()
        {
            // The fixed five-second pause blocks the calling thread before the console agent is
            // looked up. The move request and the name refresh are in separate try blocks, so a
            // failed move still lets every agent refresh.
            Thread.Sleep(TimeSpan.FromSeconds(5));
            try
            {
                UserAgent consoleAgent = this.GetConsoleUserAgent();
                if ((consoleAgent == null) || (consoleAgent.Callback == null))
                {
                    Trace("Could not get visiable user agent to try move form to new dekstop.");
                    return;
                }

                consoleAgent.Callback.MoveMainForm();
                Trace("Issued move main form to the visible user agent.");
            }
            catch (Exception ex)
            {
                Trace(ex.ToString());
            }

            try
            {
                // also ask all user agents to refresh their instance name
                List<string> userAgentIdentifiers = this.GetAllRegisteredUserAgentIdentifiers();
                foreach (var userAgentIdentifier in userAgentIdentifiers)
                {
                    // Each agent is wrapped on its own, so one failing client does not stop the
                    // others. Its exception is dropped without a trace.
                    try
                    {
                        UserAgent userAgent = this.GetRegisteredUserAgent(userAgentIdentifier);
                        if ((userAgent != null) && (userAgent.Callback != null))
                        {
                            userAgent.Callback.RefreshInstanceName();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Trace(ex.ToString());
            }
        }

        /// <summary>
        /// Queries the first live agent whose SessionId matches and that answers without throwing.
        /// A null result means either that no agent matched or that every matching call failed;
        /// only the trace output tells the two cases apart.
        /// </summary>
        public ICollection<ProcessStatus> GetProcessStatuses(int sessionId, ICollection<ProcessCondition> conditions)
        {
            try
            {
                List<string> userAgentIdentifiers = this.GetAllRegisteredUserAgentIdentifiers();
                foreach (var userAgentIdentifier in userAgentIdentifiers)
                {
                    try
                    {
                        UserAgent userAgent = this.GetRegisteredUserAgent(userAgentIdentifier);
                        if ((userAgent != null) && (userAgent.Callback != null) && (userAgent.SessionId == sessionId))
                        {
                            return userAgent.Callback.CheckForProcessStatuses(conditions);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace(ex.ToString());
                    }
                }

                Trace(string.Format("Could not reach user agent on sessionId [{0}]", sessionId));
                return null;
            }
            catch (Exception ex)
            {
                Trace(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Looks the agent up by session through GetUserAgentBySessionId, which skips the expiry
        /// check, and returns the client's own answer. Exceptions from the callback are not caught
        /// here.
        /// </summary>
        public bool TerminateSessions(int sessionId)
        {
            UserAgent agent = this.GetUserAgentBySessionId(sessionId);
            if ((agent != null) && (agent.Callback != null))
            {
                Trace("Sending command to terminate session " + sessionId.ToString());
                return agent.Callback.TerminateSession();
            }

            Trace("Could not get user agent for session " + sessionId.ToString() + ". It may have already exited");
            return false;
        }

        /// <summary>
        /// Unlike GetRegisteredUserAgentByActiveConsoleSession, each candidate passes through
        /// GetRegisteredUserAgent, so expired entries are purged and never returned.
        /// </summary>
        private UserAgent GetConsoleUserAgent()
        {
            List<string> userAgentIdentifiers = this.GetAllRegisteredUserAgentIdentifiers();
            foreach (var userAgentIdentifier in userAgentIdentifiers)
            {
                UserAgent agent = this.GetRegisteredUserAgent(userAgentIdentifier);
                if (agent != null)
                {
                    if (agent.IsConsoleSession)
                    {
                        return agent;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gets a list of all the current user agents;  Will be unordered.
        /// </summary>
        private List<string> GetAllRegisteredUserAgentIdentifiers()
        {
            // Copying the keys under the lock lets callers iterate and call out to clients without
            // holding it. It also keeps the loop from failing when an entry is removed meanwhile,
            // since a Hashtable enumerator throws after the table changes.
            List<string> userAgentIdentifiers = new List<string>();

            lock (this.userAgents.SyncRoot)
            {
                foreach (string userAgentIdentifier in this.userAgents.Keys)
                {
                    userAgentIdentifiers.Add(userAgentIdentifier);
                }
            }

            return userAgentIdentifiers;
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Guards a second Dispose call, which would otherwise lock on a null table.
                if (this.userAgents != null)
                {
                    lock (this.userAgents.SyncRoot)
                    {
                        this.userAgents.Clear();
                        // From here on the table is null, so any method that later locks on it or
                        // reads it throws. Disposal must come after every other call on this
                        // instance.
                        this.userAgents = null;
                    }
                }
            }
        }

        /// <summary>
        /// Add to the Debug write stream of the Service.
        /// </summary>
        private static void Trace(string msg, bool logToFile = false)
        {
            // Every message from this class goes under the HttpLocalServer category. Only the
            // remote-desktop start path passes logToFile as true.
            TraceLog.Trace("HttpLocalServer", msg, logToFile);
        }

        /// <summary>
        /// Nothing is sent when both the flag and the hash match the stored values. A new hash with
        /// an unchanged flag still triggers a SetTrayIconToCustom push to every live agent.
        /// </summary>
        public void DefaultCustomTrayIcon(bool useCustomTrayIcon, string trayIconHash)
        {
            if(defaultCustomTrayIcon == useCustomTrayIcon && this.trayIconHash == trayIconHash)
                return;

            // The stored defaults change before the push, so an agent that registers after this
            // point is set up with the new values by RegisterUserAgent.
            this.defaultCustomTrayIcon = useCustomTrayIcon;
            this.trayIconHash = trayIconHash;
            List<string> userAgentIdentifiers = this.GetAllRegisteredUserAgentIdentifiers();
            foreach (var userAgentIdentifier in userAgentIdentifiers)
            {
                UserAgent agent = this.GetRegisteredUserAgent(userAgentIdentifier);
                if (agent != null)
                {
                    if (agent.Callback != null)
                    {
                        try
                        {
                            if (useCustomTrayIcon)
                            {
                                agent.Callback.SetTrayIconToCustom();
                            }
                            else
                            {
                                agent.Callback.SetTrayIconToDefault();
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace(ex.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Set the defaultTrayIconVisibility to the new value, and push to all
        /// the connect UserAgents to update themselves.
        /// </summary>
        /// <param name="enable">enable tray icon</param>
        public void EnableDisableTrayIcon(bool enable)
        {
            // Same early exit and push order as DefaultCustomTrayIcon, but keyed on visibility
            // alone. Per-agent failures are traced and the loop continues.
            if(defaultTrayIconVisibility == enable)
                return;

            this.defaultTrayIconVisibility = enable;
            List<string> userAgentIdentifiers = this.GetAllRegisteredUserAgentIdentifiers();
            foreach (var userAgentIdentifier in userAgentIdentifiers)
            {
                UserAgent agent = this.GetRegisteredUserAgent(userAgentIdentifier);
                if (agent != null)
                {
                    if (agent.Callback != null)
                    {
                        try
                        {
                            if (enable)
                            {
                                agent.Callback.SetTrayIconVisible();
                            }
                            else
                            {
                                agent.Callback.SetTrayIconHidden();
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace(ex.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// No default is stored for the reboot prompt. Unlike the tray settings, these settings are
        /// not sent by RegisterUserAgent to an agent that registers later.
        /// </summary>
        public void SetRebootPromptVisibility(RebootPromptSettings rebootPromptSettings)
        {
            List<string> userAgentIdentifiers = this.GetAllRegisteredUserAgentIdentifiers();
            foreach (var userAgentIdentifier in userAgentIdentifiers)
            {
                UserAgent agent = this.GetRegisteredUserAgent(userAgentIdentifier);
                if (agent != null)
                {
                    if (agent.Callback != null)
                    {
                        try
                        {
                            agent.Callback.SetRebootPromptVisibility(rebootPromptSettings);
                        }
                        catch (Exception ex)
                        {
                            Trace(ex.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The selection is forwarded only while the reporting agent is registered and unexpired.
        /// An expired sender is purged by the lookup and its choice is dropped.
        /// </summary>
        public void RebootPromptActionSelected(string userAgentIdentifier, RebootPromptSelectedAction selectedAction)
        {
            try
            {
                if (this._OnRebootPromptActionSelected != null)
                {
                    UserAgent agent = this.GetRegisteredUserAgent(userAgentIdentifier);
                    if (agent != null)
                    {
                        this._OnRebootPromptActionSelected(userAgentIdentifier, selectedAction);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace("RebootPromptActionSelected." + ex);
            }
        }

        /// <summary>
        /// Instructs the agents to change their menu settings
        /// </summary>
        /// <param name="settings">Settings to be applied</param>
        public void ChangeAgentSettings(SystemTrayMenuSettings settings)
        {
            // Each agent's call has its own try block here as well as the one inside
            // IterateThroughAgents, so failures are logged with the settings-specific message.
            this.IterateThroughAgents(
                agent =>
                {
                    try
                    {
                        agent.ChangeAgentSettings(settings);
                    }
                    catch (Exception ex)
                    {
                        Trace($"Exception received while changing settings of the agent: {ex}");
                    }
                });
        }

        /// <summary>
        /// Returns true once the client call returns. Exceptions from the callback are not caught
        /// and reach the caller.
        /// </summary>
        public bool SendChatMessageToUserAgent(string clientIdentifier, string message, string from)
        {
            UserAgent userAgent = this.GetRegisteredUserAgent(clientIdentifier);

            if (userAgent != null && userAgent.Callback != null)
            {
                userAgent.Callback.SendChatMessageToUserAgent(message, from);
                return true;
            }

            return false;
        }

        public void StopChat(string clientIdentifier)
        {
            // Does nothing for an unknown, expired or callback-less agent, and reports nothing
            // back.
            UserAgent userAgent = this.GetRegisteredUserAgent(clientIdentifier);
            if (userAgent != null && userAgent.Callback != null)
            {
                userAgent.Callback.StopChat();
            }
        }

        /// <summary>
        /// Attempt to start a remote authentication for console authentication
        /// </summary>
        public bool StartConsoleSession(RDStartArguments arguments)
        {
            if (arguments == null)
            {
                return false;
            }

            // Polls every 200 ms for up to 25 seconds until a console agent is registered. The
            // result is false if none turns up in time.
            UserAgent agent = this.WaitForUserAgent(
                this.GetRegisteredUserAgentByActiveConsoleSession,
                25000);

            return agent != null && this.StartAgentRemoteDesktop(agent, arguments);
        }

        /// <summary>
        /// Attempt to start a remote authentication for user authentication
        /// </summary>
        public bool StartRdSession(RDStartArguments arguments)
        {
            if (arguments == null)
            {
                return false;
            }

            // There is no waiting here: the agent named by arguments.Settings._s._s.AgentId must
            // already be registered, and a missing or expired one makes StartAgentRemoteDesktop
            // return false.
            UserAgent agent = this.GetRegisteredUserAgent(arguments.Settings._s._s.AgentId);

            return this.StartAgentRemoteDesktop(agent, arguments);
        }

        /// <summary>
        /// Attempts to start the remote desktop of the user agent.
        /// </summary>
        /// <param name="agent">User agent.</param>
        /// <param name="arguments">Remote desktop parameters.</param>
        /// <returns>
        /// <c>true</c> if remote desktop within the user agent has started; otherwise <c>false</c>
        /// </returns>
        private bool StartAgentRemoteDesktop(UserAgent agent, RDStartArguments arguments)
        {
            // Written to the log file as well as the trace. A null agent is logged with an empty
            // name before false is returned.
            Trace("Starting remote console desktop session on user agent: " + (agent != null ? agent.Name : null), true);
            
            if ((agent != null) && (agent.Callback != null))
            {
                // Exceptions from the client are traced by message only and reported as false.
                try
                {
                    agent.Callback.StartRemoteDesktop(arguments);
                    Trace("Finished remote desktop console re-authentication start", true);
                    return true;
                }
                catch (Exception ex)
                {
                    Trace(ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Starts a private session to Remote Control
        /// </summary>
        /// <param name="arguments">Remote control configuration</param>
        /// <param name="login">Username of the user to login</param>
        /// <param name="contentionDialog">
        /// Whether to show a session contention dialog if a contention is found.
        /// If false, the session is terminated
        /// </param>
        /// <param name="key">Key of the user agent. Used by the plugin to identify the server entity</param>
        /// <returns>True if have been successful in launching RD</returns>
        public bool StartPrivateSession(RDStartArguments arguments, string login, bool contentionDialog, out string key)
        {
            // The out key is cleared first, so every return path leaves it defined.
            key = null;
            if (arguments == null)
            {
                return false;
            }

            // Waits up to 15 seconds for an agent matching the login. The key is set to that
            // agent's identifier even when it has no callback, in which case the method returns
            // false. Unlike StartAgentRemoteDesktop, this method does not catch exceptions from
            // StartRemoteDesktop.
            var agent = this.WaitForUserAgent(
                () => this.GetRegisteredUserAgentByLogin(login, contentionDialog),
                15000);

            if (agent != null)
            {
                key = agent.Identifier;
                if (agent.Callback != null)
                {
                    agent.Callback.StartRemoteDesktop(arguments);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Polls for a user agent every 200 milliseconds until one is found or the timeout elapses.
        /// </summary>
        /// <param name="selector">Returns the user agent, or null if none is available yet.</param>
        /// <param name="timeoutMilliseconds">Maximum time to wait.</param>
        private UserAgent WaitForUserAgent(Func<UserAgent> selector, int timeoutMilliseconds)
        {
            // The first attempt runs before the clock starts, and the elapsed check comes before
            // each sleep. For 25000 ms that is at most 126 selector calls: one immediately, then
            // one after each 200 ms sleep while less than 25 s has passed; slow selectors reduce
            // the count. The calling thread is blocked throughout.
            UserAgent agent = selector();
            DateTime start = DateTime.UtcNow;
            while (agent == null && (DateTime.UtcNow - start).TotalMilliseconds < timeoutMilliseconds)
            {
                Thread.Sleep(200);
                agent = selector();
            }

            return agent;
        }

        public bool UnloadRemoteDesktopDlls()
        {
            // Returns false at the first agent that reports failure or throws, leaving later
            // agents in the copied list unasked. True means every live agent with a callback
            // agreed, or that none was registered.
            List<string> userAgentIdentifiers = this.GetAllRegisteredUserAgentIdentifiers();
            foreach (var userAgentIdentifier in userAgentIdentifiers)
            {
                try
                {
                    UserAgent agent = this.GetRegisteredUserAgent(userAgentIdentifier);
                    if ((agent != null) && (agent.Callback != null) && !agent.Callback.UnloadRemoteDesktopDlls())
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        public void ReportErrors(string userAgentIdentifier, ErrorCode errorCode, string stack)
        {
            try
            {
                this._OnReportErrors?.Invoke(userAgentIdentifier, errorCode, stack);
            }
            catch (Exception ex)
            {
                Trace("ReportErrors. " + ex);
            }
        }

        public bool ReportUnexpected(string userAgentIdentifier, EventEntry entry)
        {
            try
            {
                // The handler's result is returned to the reporting agent. When there is no
                // subscriber, or when the handler throws, the answer defaults to true.
                return this._OnUnexpected?.Invoke(userAgentIdentifier, entry) ?? true;
            }
            catch (Exception ex)
            {
                Trace("ReportUnexpected." + ex);
            }

            return true;
        }

        public void RemoteControlReportEventRequest(
            string userAgentIdentifier, 
            Types.RD.Event.ReportEventRequest request)
        {
            this._OnRemoteControlReportEvent?.Invoke(userAgentIdentifier, request);
        }

        public void RemoteControlReportConnectionSuccess(
            string rcSessionIdentifier, 
            int winSessionId, 
            bool isConsoleSession)
        {
            this._OnRemoteControlConnectionSuccess?.Invoke(rcSessionIdentifier, winSessionId, isConsoleSession);
        }

        public void ReportSessionEnding(int sessionId)
        {
            this._OnSessionEnding?.Invoke(sessionId);
        }

        /// <summary>
        /// Enumerates through agents.
        /// </summary>
        /// <param name="callback">The callback invoked for each agent callback.</param>
        private void IterateThroughAgents(Action<ILocalServerCallback> callback)
        {
            // With a null callback there is nothing to do, so the table is not even read.
            if (callback == null)
            {
                return;
            }

            List<string> userAgentIdentifiers = this.GetAllRegisteredUserAgentIdentifiers();
            foreach (var userAgentIdentifier in userAgentIdentifiers)
            {
                var agent = this.GetRegisteredUserAgent(userAgentIdentifier);
                // Agents that are unknown, expired or without a callback are skipped. An exception
                // from one agent's callback is traced with that agent's name, and the loop moves
                // on.
                if (agent?.Callback != null)
                {
                    try
                    {
                        callback(agent.Callback);
                    }
                    catch (Exception e)
                    {
                        Trace($"Exception received while processing iterator method on the agent '{agent.Name}': {e}");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the current user idle time.
        /// </summary>
        public TimeSpan GetUserIdleTime(int sessionId)
        {
            // Returns the idle time from the first live agent in the given session.
            // TimeSpan.MaxValue is the result when no such agent answers, including when every
            // matching call threw.
            List<string> userAgentIdentifiers = this.GetAllRegisteredUserAgentIdentifiers();
            foreach (var userAgentIdentifier in userAgentIdentifiers)
            {
                try
                {
                    var userAgent = this.GetRegisteredUserAgent(userAgentIdentifier);
                    if (userAgent?.Callback != null && userAgent.SessionId == sessionId)
                    {
                        return userAgent.Callback.GetUserIdleTime();
                    }
                }
                catch (Exception ex)
                {
                    Trace(ex.ToString());
                }
            }

            // The session couldn't be found.
            Trace($"Could not get idle time for sessionId [{sessionId}]");
            return TimeSpan.MaxValue;
        }

        private UserAgent GetUserAgentBySessionId(int sessionId)
        {
            // A plain scan under the lock with no expiry check, so an agent past its 15-second
            // window is still returned until some lookup purges it. With several agents in one
            // session, the Hashtable order decides which one is returned.
            lock (this.userAgents.SyncRoot)
            {
                foreach (var userAgent in this.userAgents.Values)
                {
                    UserAgent agent = (UserAgent)userAgent;
                    if (agent.SessionId == sessionId)
                    {
                        return agent;
                    }
                }
            }

            return null;
        }
    }
}
