/*
 * Exposes a single WCF service instance that keeps a list of client callback channels keyed by Id.
 * It opens the tray app's activation window and reports the current activation state. When told a
 * key was activated, it raises an in-process event and calls OnActivated on every registered
 * client. All list changes and the broadcast run under one lock, so registration cannot change the
 * list while a broadcast walks it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CleanMyPC.Common;
using System.ServiceModel;

namespace CleanMyPCService.WCFServices.Activation
{
	/// <summary>
	/// Pairs a client Id with the callback channel captured when that client registered.
	/// </summary>
	public class ActivationAppServiceParams
	{
		public ActivationAppServiceParams() { }

		public string Id { get; set; }
		public IActivationAppService RegisteredClient { get; set; }
	}


	//это  сервис  работы с активацией лицензионных ключей
	[ServiceBehavior( InstanceContextMode = InstanceContextMode.Single )]
	public class ActivationNTService : IActivationNTService
	{
		private List<ActivationAppServiceParams> registeredClients = new List<ActivationAppServiceParams>();
		private object registeringLockObj = new object();


		public ActivationNTService()
		{
		}

		#region IActivationNTService members
		public void StartActivationProcess()
		{
			CmpProcessCreation.StartCleanMyPC( Common.TrayArguments.ShowActivationWindow ); // запуск трея для обработки активации
		}


		public void AddReportActivatedListener( string Id )
		{
			lock ( registeringLockObj )
			{
				CleanMyPCService.Log( "AddReportActivatedListener: Id " + Id );
				// Registering an Id twice keeps one entry and replaces its channel with the
				// caller's current one, so a reconnected client is not notified twice.
				ActivationAppServiceParams clientParams = registeredClients.Find( aasParams => aasParams.Id == Id );
				if ( clientParams != null )
				{
					CleanMyPCService.Log( "AddReportActivatedListener ::  already contains in list, so updating; equal Id" );
					clientParams.RegisteredClient = OperationContext.Current.GetCallbackChannel<IActivationAppService>();
				}
				else
				{
					CleanMyPCService.Log( "AddReportActivatedListener ::  neq; adding new" );
					registeredClients.Add( new ActivationAppServiceParams() {Id=Id, RegisteredClient = OperationContext.Current.GetCallbackChannel<IActivationAppService>() } );
				}
				CleanMyPCService.Log( "registeredClients.Count " + registeredClients.Count );
			}
		}

		public void RemoveReportActivatedListener( string Id )
		{
			lock ( registeringLockObj )
			{
				// Unknown Ids are ignored.
				int index = registeredClients.FindIndex( aasParams => aasParams.Id == Id );
				if ( index >= 0 )
					registeredClients.RemoveAt( index );
			}
		}
		#endregion

		//ActivatedCallback - отсутствует! Потому что нужно только получение, но не посылка события. реализуем Activated для Сервиса и в Сервисе, при активации - RaiseActivated
		public event Common.Action Activated;
		private void RaiseActivated()
		{
			Common.Action handler = Activated;
			if ( handler != null )
				handler();
		}

		#region IActivationNTService Members

		public bool GetIsActivated()
		{
			// Takes the shared settings lock so the flag is not read in the middle of a settings
			// change guarded by the same lock.
			lock ( CleanMyPCService.SettingsChangingLockObj )
				return ActivationApp.IsActivated;
		}

		public void ReportActivated()
		{
			RaiseActivated(); // в  памяти  Сервиса
			//рассылка  всем  уведомление об  активации

			lock ( registeringLockObj )
			{
				CleanMyPCService.Log( "ReportActivated :: registeredClients.Count " + registeredClients.Count );
				for ( int i = 0; i < registeredClients.Count; i++ )
				{
					try
					{
						CleanMyPCService.Log( "ReportActivated :: callback call for client with id " + registeredClients[i].Id );
						// A failing callback is logged and skipped so the remaining clients still
						// get notified; its entry stays in the list.
						registeredClients[i].RegisteredClient.OnActivated();
					}
					catch ( Exception ex )
					{
						CleanMyPCService.Log( "ReportActivated :: exception in callback call :: " + ex.ToString() );
						// обработчика, очевидно, больше нет. даже если ошибка собственно в нем, бороться с этим нет возможности!
					}
				}
			}
		}

		#endregion
	}
}
