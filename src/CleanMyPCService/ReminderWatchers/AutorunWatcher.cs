/*
 * Polls the startup entries every 30 seconds and starts a reminder for each entry that is new or
 * has grown since the previous poll. The timer is one-shot and is re-armed only at the end of each
 * callback, so polls never overlap. The stopped flag is read and written under one lock, which
 * keeps a callback that is already running from re-arming after Stop. The very first poll only
 * records a baseline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using CleanMyPC.Common;
using CleanMyPC.Common.TrackingDataManager;

using SearchHelper.StartupManager;

namespace CleanMyPCService.ReminderWatchers
{
	public class AutorunWatcher
	{
		private Timer updateTimer;
		private StartupManager startupManager = new StartupManager( UserSettings.PathToXmlAutorun );
		private List<StartupGroupedElement> currentList = new List<StartupGroupedElement>();
		/// <summary>
		/// Passed as the timer state, so every callback sees this same box; once set to false it
		/// stays false across later Stop and Start calls.
		/// </summary>
		private Common.Boxed<bool> firstListUpdate = new Common.Boxed<bool>( true );

		private object stoppingLockObj = new object();
		private bool stopped = true;


		public AutorunWatcher()
		{
			// Created disarmed; nothing runs until Start.
			updateTimer = new Timer( UpdateAutorunElements, firstListUpdate, Timeout.Infinite, Timeout.Infinite );
		}


		public void Start()
		{
			lock ( stoppingLockObj )
			{
				stopped = false;
				updateTimer.Change( TimeSpan.FromSeconds( 30 ), TimeSpan.FromMilliseconds( Timeout.Infinite ) );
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


		private void UpdateAutorunElements( object state )
		{
			lock ( stoppingLockObj )
			{
				if ( stopped )
					return;
			}

			startupManager.LoadForService( ignoreOSVersion: false );

			//при первоначальной загрузке списка автозапуска напоминание не показываем
			var firstUpdate = state as Common.Boxed<bool>;
			if ( firstUpdate == null || firstUpdate.Value == false )
			{
				// A previous element matches when its FilePath is equal and its Elements.Count is
				// not smaller. For example, an entry that had 2 sub-elements before and has 3 now
				// gets a reminder, while one going from 3 to 2 does not.
				for ( int i = 0; i < startupManager.Elements.Count; i++ )
				{
					var current = startupManager.Elements[i];
					bool foundInLastList = false;
					foreach ( var last in currentList )
					{
						if ( last.FilePath == current.FilePath )
						{
							//если для последнего списка размер предыдущего списка больше или равен ТЕКУЩЕГО - ок, иначе показываем
							if ( last.Elements.Count >= current.Elements.Count )
							{
								foundInLastList = true;
								break;
							}
						}

						Thread.Sleep( 100 );
					}

					if ( !foundInLastList && CleanMyPCService.EnableAutorunReminder )
						CmpProcessCreation.StartReminderSystem( String.Format( "{0} {1}\n{2}", LastMatch.ChangesOnAutorun, current.Value, current.FilePath ), -1 );
				}
			}
			else
				firstUpdate.Value = false;


			// The list from this poll becomes the baseline for the next one, replacing the old one
			// whole.
			currentList.Clear();
			currentList.AddRange( startupManager.Elements );

			CleanMyPCService.EnableAutorunReminder = true;

			lock ( stoppingLockObj )
			{
				if ( !stopped )
					updateTimer.Change( TimeSpan.FromSeconds( 30 ), TimeSpan.FromMilliseconds( Timeout.Infinite ) );
			}
		}

	}
}
