using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.CommandHandlers.Management.OperatingSystem.Session;

namespace ELLEDEX.Monitor.CommandHandlers.Communication
{
	/// <summary>
	/// The LocalUserServer class exposes the LocalUser interface to clients. Clients invoke appropriate methods on it - such as
	/// 'RegisterUserAgent' etc.
	/// </summary>
	public class LocalUserServer : ILocalUserServerInternal, ILocalUserServer, IDisposable
	{
		#region Data Members

		// For SetUserConfirmation to work, the outgoing thread needs to be unblocked
		// Using a TCS instead of some form of synchronized access to unblock it
		readonly ConcurrentDictionary<string, Action<object>> m_cache = new ConcurrentDictionary<string, Action<object>>();

		/// <summary>
        /// Hash table storing all the registered local users.
        /// </summary>
		Hashtable m_userAgents = new Hashtable();
        readonly ITrackableCommandHandler m_commandHandler;
		#endregion

		#region Constructors

        public LocalUserServer(ITrackableCommandHandler commandHandler)
		{
		    m_commandHandler = commandHandler;
		}

        #endregion

        #region Public Events

        public event ILocalUserServerInternal.SetRunScriptResultEventDelegate OnSetRunScriptResultEvent;
        
        #endregion

		#region Publicly Exposed Properties

		/// <summary>
		/// Gets the count of the user agents that are currently registered with the local user server.
		/// </summary>
		public int UserAgentsCount
		{
			get
			{
				return m_userAgents.Count;
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// A user agent instance calls this method to register itself with the local user server.
		/// </summary>
		/// <param name="userAgent">Reference to the user agent being registered.</param>
		public void RegisterUserAgent( LocalUserAgent userAgent )
		{
			if( userAgent == null )
				return;

			bool isNew = false;

			// Existence check, timestamp, callback capture and store happen under one lock so
			// concurrent re-registrations under the same name keep a single entry.
			lock( m_userAgents.SyncRoot )
			{
				isNew = !m_userAgents.ContainsKey( userAgent.Name );
				userAgent.LastReplyDateTime = DateTime.UtcNow;
				// OperationContext.Current is only set inside a WCF call, so this must be called
				// from the agent's own service operation; the duplex channel is captured for later
				// pushes.
				userAgent.Callback = OperationContext.Current.GetCallbackChannel<ILocalUserServerCallback>();
				// Re-registering an existing name replaces the stored agent and refreshes its
				// timestamp, which keeps it alive for another 15 seconds.
				m_userAgents[ userAgent.Name ] = userAgent;
			}

			if (isNew)
			{
				TraceLog.Trace(TraceProcessName, "User Agent " + userAgent.Name + " registered", false);
			}
		}

		/// <summary>
		/// Gets a reference to the registered user agent given its identifier, or returns null if its no longer registered
		/// </summary>
		/// <param name="userAgentIdentifier">User agent identifier (the name the user agent registered with).</param>
		public LocalUserAgent GetRegisteredUserAgent( string userAgentIdentifier )
		{
			// Reading an entry can also remove it, so lookup and expiry share the lock; the nested
			// UnregisterUserAgent re-enters the same monitor, which is allowed.
			lock( m_userAgents.SyncRoot )
			{
				if( m_userAgents.ContainsKey( userAgentIdentifier ) )
				{
					LocalUserAgent userAgent = (LocalUserAgent)m_userAgents[ userAgentIdentifier ];
					if( userAgent == null )
					{
						this.UnregisterUserAgent( userAgentIdentifier );
						return null;
					}
					DateTime lastReplyDateTime = userAgent.LastReplyDateTime;
					TimeSpan span = DateTime.UtcNow - lastReplyDateTime;
					// An agent counts as alive for 15 seconds after its last registration; for
					// example, one registered 16 seconds ago is removed here and null is returned.
					if( span.TotalSeconds < 15 )
						return userAgent;
						
					// no reply received in the lask xx seconds. Probably the user agent has stopped.
					UnregisterUserAgent( userAgentIdentifier );
				}
		
				return null;
			}
		}

		/// <summary>
        /// Get a reference to a registered user agent given a login, or returns null if its no longer registered
		/// </summary>
        public LocalUserAgent GetRegisteredUserAgentByLogin(string login)
		{
			// Entries are returned without the 15-second expiry check, unlike
			// GetRegisteredUserAgent; matching is on Name ignoring case, and the first match wins.
			lock (m_userAgents.SyncRoot)
			{
			    foreach (var it in m_userAgents.Values)
			    {
			        var userAgent = (LocalUserAgent)it;
			        if (login.Equals(userAgent.Name, StringComparison.OrdinalIgnoreCase))
			            return userAgent;
			    }
			}
            return null;
	    }

		/// <summary>
		/// A user agent instance calls this method just before it exits to unregister itself with the local user server.
		/// </summary>
		/// <param name="userAgentIdentifier">User agent identifier (the name the user agent registered with).</param>
		public void UnregisterUserAgent( string userAgentIdentifier )
		{
			lock( m_userAgents.SyncRoot )
			{
				if( m_userAgents.ContainsKey( userAgentIdentifier ) )
				{
					m_userAgents.Remove( userAgentIdentifier );
					TraceLog.Trace(TraceProcessName, "User Agent " + userAgentIdentifier + " unregistered", false);
				}
			}
		}

		/// <summary>
		/// Removes stale user agents from our hash table.
		/// </summary>
		public void ClearExpiredUserAgents()
		{
			// Names are copied first because each lookup may remove entries, and a Hashtable
			// cannot be changed while being enumerated.
			List<String> keys = GetRegisteredUserAgentNames();
			foreach( string key in keys )
			{
				this.GetRegisteredUserAgent( key );
			}
		}

		public void StopAllUserAgents()
		{
			List<String> keys = GetRegisteredUserAgentNames();
			foreach (string key in keys)
			{
				// A failure on one agent's channel is swallowed so the remaining agents are still
				// stopped; a failing agent stays registered.
				try
				{
					LocalUserAgent userAgent = this.GetRegisteredUserAgent(key);
					if (userAgent != null && userAgent.Callback != null)
					{
						userAgent.Callback.Stop();
						UnregisterUserAgent(key);
					}
				}
				catch { }
			}
		}

		/// <summary>
		/// Returns a collection of registered user agents
		/// </summary>
		public LocalUserAgent[] GetRegisteredUserAgents()
		{
			List<LocalUserAgent> agents = new List<LocalUserAgent>();
			List<String> keys = GetRegisteredUserAgentNames();
			foreach( string key in keys )
			{
				LocalUserAgent agent = this.GetRegisteredUserAgent( key );
				if( agent != null )
					agents.Add( agent );
			}
			return agents.ToArray();
		}

		#endregion

		#region Private Methods

		private List<string> GetRegisteredUserAgentNames()
		{
			List<String> keys = new List<String>();
			// Returns a snapshot, so callers can iterate while other threads register or remove
			// agents.
			lock( m_userAgents.SyncRoot )
			{
				foreach( String key in m_userAgents.Keys )
				{
					keys.Add( key );
				}
			}
			return keys;
		}

		#endregion


		#region IDisposable Members

		/// <summary>
		/// Public implementation of Dispose pattern callable by consumers.
		/// </summary>
		public void Dispose()
		{
			Dispose( true );
		}

		/// <summary>
		/// Protected implementation of Dispose pattern.
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( m_userAgents != null )
				{
					lock( m_userAgents.SyncRoot )
					{
						m_userAgents.Clear();
						// After dispose the table is null, and any later call that locks on it
						// throws.
						m_userAgents = null;
					}
				}
			}
		}

	    private const string TraceProcessName = @"LocalUserServer";

		private static void TraceError(string error)
		{
			TraceLog.Trace(TraceProcessName, error, false);
		}

		#endregion


		#region Private Methods

		/// <summary>
		/// Polls every 200 ms until the provider returns an agent or the timeout passes; the first
		/// call happens before timing, so a zero timeout still tries once.
		/// </summary>
		private LocalUserAgent WaitForTaAgent(Func<LocalUserAgent> agentProvider, int timeoutInMilliseconds)
		{
			LocalUserAgent userAgent = agentProvider();
			DateTime startWaiting = DateTime.UtcNow;

			// With 15000 ms this blocks the calling thread for up to about 15 seconds when no
			// agent has registered for the logged-on user.
			while (userAgent == null && (DateTime.UtcNow - startWaiting).TotalMilliseconds < timeoutInMilliseconds)
			{
				Thread.Sleep(TimeSpan.FromMilliseconds(200));
				userAgent = agentProvider();
			}

			return userAgent;
		}

        private void CallAllLoggedInUserAgents(Action<ILocalUserServerCallback> callback)
        {
            if (callback == null)
                return;

            // One agent's failing callback is logged and skipped so the others still receive the
            // call.
            List<string> loggedInUserNames = GetRegisteredUserAgentNames();
            foreach (var loggedInUserName in loggedInUserNames)
            {
                LocalUserAgent userAgent = GetRegisteredUserAgent(loggedInUserName);
                if (userAgent?.Callback == null)
                    continue;
                try
                {
                    callback(userAgent.Callback);
                }
                catch (Exception e)
                {
                    TraceError(e.ToString());
                    continue;
                }
            }
        }

	    #endregion

		#region ILocalUserServerInternal Members

		public bool ForwardCommand(Guid id, Request request, ref string userAgentIdentifier)
		{
			// If userAgentIdentifier is not null, we use it. Otherwise we find a logged in TA.
		    var localUserAgent = userAgentIdentifier != null ? GetRegisteredUserAgent(userAgentIdentifier) : GetLocalUserAgentWithSession();
            // The resolved agent's name is returned through the ref parameter so the caller can
            // address the same agent later; it stays null when none is found.
            userAgentIdentifier = userAgentIdentifier ?? localUserAgent?.Name;

			if (localUserAgent?.Callback == null)
				return false;

			localUserAgent.Callback.ForwardCommand(id, request);
			return true;
		}

		public void SendMessageToAllLoggedInUsers(string title, string message)
		{
            CallAllLoggedInUserAgents(sessionAgent => sessionAgent.SendMessage(title, message));
		}

		public bool RunScript(AutomationAdHocScriptData scriptData, AutomationExecuteAdHocScriptParameters parameters, out string userAgentIdentifier)
		{
			userAgentIdentifier = null;
			// Any failure, including the callback throwing, is logged and reported as false rather
			// than propagated.
			try
			{
			    var localUserAgent = GetLocalUserAgentWithSession();
                userAgentIdentifier = localUserAgent?.Name;


				if (localUserAgent?.Callback == null)
					return false;

				localUserAgent.Callback.RunScript(scriptData, parameters);
				return true;
			}
			catch (Exception e)
			{
				TraceError(@"RunScript failed: " + e.Message);
			}

            return false;
		}

	    public void StopScript(string userAgentIdentifier, AutomationStopAdHocExecutionParameters parameters)
	    {
	        try
	        {
	            var localUserAgent = GetRegisteredUserAgent(userAgentIdentifier);
	            localUserAgent?.Callback?.StopScript(parameters);
	        }
	        catch (Exception e)
	        {
	            TraceError(@"RunScript failed: " + e.Message);
            }
	    }

	    public async Task<bool> UserConfirmAsync(UserConfirmDialogSettings dialogSettings, CancellationToken token)
        {
            // The earlier of ten minutes and the dialog timeout cancels the wait; cancelling the
            // caller's token cancels it too.
            using var cancellationTimer = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            cancellationTimer.CancelAfter(TimeSpan.FromSeconds(dialogSettings.TimeoutSeconds));
            using var registration = token.Register(cancellationTimer.Cancel);

            var cancellationToken = cancellationTimer.Token;
            return await GetScriptSourcedSessionAgentResponse<UserConfirmDialogSettings, bool>(operation => GetLocalUserAgentWithSession()?.Callback?.SetUserConfirmationEvent(operation), dialogSettings, cancellationToken);
        }

	    private Task<TResult> GetScriptSourcedSessionAgentResponse<TData, TResult>(Action<AsyncOperation<TData>> setEvent, TData data, CancellationToken token)
	    {
	        var operation = new AsyncOperation<TData>
	        {
	            Id = Guid.NewGuid().ToString(),
	            Payload = data
	        };
	        TaskCompletionSource<TResult> tcs = new TaskCompletionSource<TResult>();
          


	        // On cancellation the pending entry is removed and the task is cancelled; TrySet keeps
	        // a late reply and a cancel from both completing it.
	        token.Register(() => { m_cache.TryRemove(operation.Id, out Action<object> callback); tcs.TrySetCanceled(); });

            // The completion handler is stored before the event is raised so a quick reply from
            // the agent finds it.
            m_cache[operation.Id] = response =>
                {
                    // The payload is cast to TResult, so the reply type must match the one
                    // requested or this throws.
                    tcs.TrySetResult((TResult)response);
                    m_cache.TryRemove(operation.Id, out Action<object> callback);
                };

        
           // When no agent is found, nothing is sent and the task completes only through
           // cancellation, after the timeout at most.
           setEvent(operation);
	       
            return tcs.Task;
        }

	 

        public void ReportStatus(TrackableCommandOutcome outcome)
        {
            // Outcomes without a value are ignored, so only final results update the tracked
            // command.
            if (!outcome.Outcome.HasValue)
            {
                return;
            }

            m_commandHandler.UpdateCommandStatus(outcome.Id, outcome.Outcome.Value, outcome.Output);
        }

	    public void SetRunScriptResult(AutomationAdHocExecutionResult result)
		{
		    OnSetRunScriptResultEvent?.Invoke(result);
		}

	    public void SetUserConfirmation(AsyncOperation<bool> operation)
	    {
            SetScriptSourcedSessionAgentResponse(operation);
	    }

	    private void SetScriptSourcedSessionAgentResponse<TResult>(AsyncOperation<TResult> response)
	    {
	        Action<object> callback; 
	         
	        // Replies with an unknown or already completed Id are dropped.
	        if (m_cache.TryGetValue(response.Id, out callback))
	        { 
	            // The handler runs on a separate task so the incoming WCF call returns without
	            // waiting for the continuations of the awaiting code.
	            Task.Factory.StartNew(() => {  callback(response.Payload); });
            }
	    }

        private LocalUserAgent GetLocalUserAgentWithSession()
        {
            try
            {
                var userSessionDetails = UserSessionManager.GetLoggedOnUserSessionDetails();
                if ( userSessionDetails == null)
                {
                    TraceError("Finding a local user agent failed as there is no user logged on");
                    return null;
                }

                // The login is built as Domain\UserName and compared with registered agent names
                // ignoring case.
                var loggedInUserName = userSessionDetails.Domain + "\\" + userSessionDetails.UserName;
                return WaitForTaAgent(() => GetRegisteredUserAgentByLogin(loggedInUserName), 15000);
            }
            catch (Exception e)
            {
                TraceError("GetLocalUserAgentWithSession failed: " + e.Message);
            }

            return null;
        }
		#endregion
	}
}
