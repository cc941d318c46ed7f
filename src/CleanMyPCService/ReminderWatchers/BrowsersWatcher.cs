/*
 * Watches the processes of known browsers per user session and starts a reminder in a session when
 * a browser that was running there has closed. The first callback runs right after Start and the
 * rest every 60 seconds, through a one-shot timer re-armed at the end. Each callback marks
 * sessions that have a matching process as in use. For sessions that no longer have one, it fires
 * a reminder if the session was marked in use, then marks it unused. Start and Stop use the same
 * lock-and-flag scheme, so a running callback does not re-arm after Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using CleanMyPC.Common;
using CleanMyPC.Common.TrackingDataManager;

namespace CleanMyPCService.ReminderWatchers
{
	public class BrowsersWatcher
	{
		private sealed class ExtendedBrowserInfo
		{
			private Common.Helpers.BrowserInfo browser;
			private Dictionary<int, bool> isInUseBySession = new Dictionary<int, bool>();


			private ExtendedBrowserInfo() { }


			public Common.Helpers.BrowserInfo Browser
			{
				get { return browser; }
				set { browser = value; }
			}
			public Dictionary<int, bool> IsInUseBySession
			{
				get { return isInUseBySession; }
			}


			/// <summary>
			/// Sessions never seen count as not in use.
			/// </summary>
			public bool GetIsInUse( int sessionId )
			{
				bool isInUse;
				if ( !isInUseBySession.TryGetValue( sessionId, out isInUse ) )
					isInUse = false;

				return isInUse;
			}
			public void SetIsInUse( int sessionId, bool isInUse )
			{
				isInUseBySession[sessionId] = isInUse;
			}


			public static ExtendedBrowserInfo GetInfo( Common.Helpers.KnownBrowsers browser )
			{
				return new ExtendedBrowserInfo() { browser = Common.Helpers.BrowserInfo.GetInfo( browser ) };
			}

			public static List<ExtendedBrowserInfo> GetAllKnownInfos()
			{
				List<ExtendedBrowserInfo> knownBrowsers = new List<ExtendedBrowserInfo>();

				List<Common.Helpers.BrowserInfo> browsers = Common.Helpers.BrowserInfo.GetAllKnownInfos();
				for ( int i = 0; i < browsers.Count; i++ )
				{
					ExtendedBrowserInfo extendedInfo = new ExtendedBrowserInfo();
					extendedInfo.browser = browsers[i];
					knownBrowsers.Add( extendedInfo );
				}

				return knownBrowsers;
			}

		}

		
		private Timer updateTimer;
		private List<ExtendedBrowserInfo> browserInfos = new List<ExtendedBrowserInfo>();

		private object stoppingLockObj = new object();
		private bool stopped = true;


		public BrowsersWatcher()
		{
			updateTimer = new Timer( UpdateBrowserInfos, null, Timeout.Infinite, Timeout.Infinite );
			browserInfos = ExtendedBrowserInfo.GetAllKnownInfos();
		}


		public void Start()
		{
			lock ( stoppingLockObj )
			{
				stopped = false;
				updateTimer.Change( TimeSpan.Zero, TimeSpan.FromMilliseconds( Timeout.Infinite ) );
			}
		}
		public void Stop()
		{
			lock ( stoppingLockObj )
			{
				updateTimer.Change( Timeout.Infinite, Timeout.Infinite );
				stopped = true;
			}
		}


		private void UpdateBrowserInfos( object state )
		{
			lock ( stoppingLockObj )
			{
				if ( stopped )
					return;
			}

			for ( int i = 0; i < browserInfos.Count; i++ )
			{
				ExtendedBrowserInfo extendedInfo = browserInfos[i];
				Process[] processes = Process.GetProcessesByName( extendedInfo.Browser.ProcessName );
				List<int> sessionIds = new List<int>();

				//+ ассоциирование каждого отдельного процесса из найденного набора с пользовательской сессией
				for ( int proc = 0; proc < processes.Length; proc++ )
				{
					int processSessionId = processes[proc].SessionId;
					// Several processes in one session just set the same entry again; sessionIds
					// may then hold that id more than once, which only matters to the Contains
					// check below.
					extendedInfo.SetIsInUse( processSessionId, true );
					sessionIds.Add( processSessionId );
				}
				//- ассоциирование каждого отдельного процесса из найденного набора с пользовательской сессией

				// + сессии, в которых браузер больше не запущен, помечаются как неиспользуемые
				List<int> extendedInfoSessionIds = new List<int>( extendedInfo.IsInUseBySession.Keys );
				// The keys are copied into a list first because SetIsInUse writes to the
				// dictionary while these keys are walked.
				for ( int sId = 0; sId < extendedInfoSessionIds.Count; sId++ )
				{
					int extendedInfoSessionId = extendedInfoSessionIds[sId];
					if ( !sessionIds.Contains( extendedInfoSessionId ) )
					{
						// Example: a browser running in session 2 on one pass and gone on the next
						// gives one reminder for session 2. The entry is then false, so later
						// passes stay silent until the browser runs there again.
						if ( extendedInfo.GetIsInUse( extendedInfoSessionId ) && CleanMyPCService.EnableBrowserReminder )//есть расхождение между нашей сессионной таблицей и таблицей процессов
							CmpProcessCreation.StartReminderSystem( String.Format( "{0} {1}", LastMatch.ChangesOnBrowserStats, extendedInfo.Browser.KnownBrowser ), extendedInfoSessionId );

						extendedInfo.SetIsInUse( extendedInfoSessionId, false );
					}
				}
				// - сессии, в которых браузер больше не запущен, помечаются как неиспользуемые

				Thread.Sleep( 100 );
			}

			// Set only after the first full pass, so on that pass reminders go out only if the
			// flag was already true.
			CleanMyPCService.EnableBrowserReminder = true;

			lock ( stoppingLockObj )
			{
				if ( !stopped )
					updateTimer.Change( TimeSpan.FromSeconds( 60 ), TimeSpan.FromMilliseconds( Timeout.Infinite ) );
			}
		}
	}
}
