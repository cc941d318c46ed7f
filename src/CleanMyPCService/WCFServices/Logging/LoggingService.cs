/*
 * Collects tracking messages from WCF callers and sends them in batches as one POST. The first
 * call creates a background thread running a WPF Dispatcher, plus a second thread that asks that
 * dispatcher to send every 10 minutes; each new message also queues a send. An AutoResetEvent
 * created signaled serves as the exclusive lock on the message list. A send holds it until its
 * request completes, or releases it at once when there is nothing to send. Messages are cleared
 * only on an accepted server reply.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.ServiceModel;

using CleanMyPC.Common;
using CleanMyPC.Common.UpdateCore;
using System.Windows.Threading;
using System.Web;

namespace CleanMyPCService.WCFServices.Logging
{
	[ServiceBehavior( InstanceContextMode = InstanceContextMode.Single )]
	public class LoggingService : ILoggingService
	{
		/// <summary>
		/// Null until the first SendMassegeInPostData call; it is created on the dispatcher thread.
		/// </summary>
		private SendMessageLoopParameters sendLoopParams;

		public LoggingService()
		{
		}
		#region ILoggingService members
		public void Log( string postData )
		{
			CleanMyPCService.Log( postData );
		}

		public void SendMassegeInPostData( string url, string postData )
		{
			CleanMyPCService.Log( "== SendMassegeInPostData ==" );
			lock ( SendMessageLoopParameters.LockObject )
			{
				CleanMyPCService.Log( "SendMassegeInPostData :: sendLoopParams " + ( sendLoopParams == null ? "null" : "not null" ) );
				// Checked under the static lock so only the first caller builds the threads, even
				// when calls arrive together.
				if ( sendLoopParams == null )
				{
					AutoResetEvent ev = new AutoResetEvent( false );
					new Thread( () =>
					{
						sendLoopParams = new SendMessageLoopParameters(); // Диспетчер (объект асинхронной обработки сообщений) создается в отдельном потоке
						sendLoopParams.CurrentDispatcher = Dispatcher.CurrentDispatcher;
						// The queued item runs only once Dispatcher.Run is processing, so the
						// event is set after sendLoopParams and its dispatcher have been assigned.
						sendLoopParams.CurrentDispatcher.BeginInvoke( DispatcherPriority.Normal, (ThreadStart)( () => ev.Set() ) );
						Dispatcher.Run();//запускаем  обработчик  сообщений
					}
					) { IsBackground = true, Name = "Send Loop Params", CurrentCulture = Thread.CurrentThread.CurrentCulture, CurrentUICulture = Thread.CurrentThread.CurrentUICulture }.Start();
					// Blocks the caller until then, so the code below never sees a null
					// sendLoopParams.
					ev.WaitOne();
					CleanMyPCService.Log( "SendMassegeInPostData :: Created and started!" );

					new Thread( StartInfiniteSendMessagesLoop ) { IsBackground = true, Name = "Infinite Send Messages Loop", CurrentCulture = Thread.CurrentThread.CurrentCulture, CurrentUICulture = Thread.CurrentThread.CurrentUICulture }.Start();
				}
			}
			CleanMyPCService.Log( "SendMassegeInPostData :: Adding and sending" );
			// Waits while a send is in progress, since a send holds the locker until its request
			// completes.
			sendLoopParams.MessageLocker.WaitOne();//все  делаем  только  с  залоченным  для  исключительного  доступа  локером
			sendLoopParams.Messages.Add( new SendMessageParameters() { Url = url, Data = postData } );
			sendLoopParams.MessageLocker.Set();
			CleanMyPCService.Log( "== SendMassegeInPostData end ==" );

			//послать  все  сообщения, хранящиеся в коллекции, с групповым отправлением
			sendLoopParams.CurrentDispatcher.BeginInvoke( DispatcherPriority.Normal, (ThreadStart)SendStoredMessages );
		}

		/// <summary>
		/// Never returns. Each pass runs a send synchronously on the dispatcher at Background
		/// priority, then sleeps LoopDelay, 10 minutes by default.
		/// </summary>
		public void StartInfiniteSendMessagesLoop()
		{
			CleanMyPCService.Log( "== StartInfiniteSendMessagesLoop ==" );
			while ( true )
			{
				CleanMyPCService.Log( "StartInfiniteSendMessagesLoop :: Looping..." );
				sendLoopParams.CurrentDispatcher.Invoke( sendLoopParams.SendingLoopPriority, (ThreadStart)SendStoredMessages );
				CleanMyPCService.Log( "StartInfiniteSendMessagesLoop :: Loop ended and sleeping..." );
				Thread.Sleep( sendLoopParams.LoopDelay );
			}
		}

		public void SendStoredMessages()
		{
			CleanMyPCService.Log( "== SendStoredMessages ==" );
			if ( sendLoopParams.MessageLocker.WaitOne() )//все  делаем  только  с  залоченным  для  исключительного  доступа  локером
			{
				CleanMyPCService.Log( "SendStoredMessages :: Acquire Lock for exclusive use" );

				string url = String.Empty;
				string postData = String.Empty;

				//вытащить  все сообщения
				List<string> postDataObjects = new List<String>();
				CleanMyPCService.Log( "SendStoredMessages :: Messages[Count] " + sendLoopParams.Messages.Count );
				foreach ( SendMessageParameters parm in sendLoopParams.Messages )
				{
					try
					{
						// Only messages whose Data contains the marker after position 0 are used.
						// The others, and any that throw while being parsed, are skipped silently
						// but stay in the list.
						int pos = parm.Data.IndexOf( "&trackData=" );

						if ( pos > 0 )
						{
							CleanMyPCService.Log( "SendStoredMessages :: pos > 0" );
							string strPostData = parm.Data.Substring( pos + "&trackData=".Length );
							// url is overwritten for each message, so the batch is posted with the
							// url taken from the last parsed message.
							url = parm.Data.Substring( 0, pos - 1 );
							CleanMyPCService.Log( "SendStoredMessages :: url = " + url );
							url = url.Substring( 14 );
							CleanMyPCService.Log( "SendStoredMessages :: url = " + url );
							string postDataStr = SearchHelper.Helper.ConvertFromJsonToString( HttpUtility.UrlDecode( strPostData ) );
							CleanMyPCService.Log( "SendStoredMessages :: strPostData = " + postDataStr );

							postDataObjects.Add( postDataStr );
						}
					}
					catch
					{ }

				}
				CleanMyPCService.Log( "SendStoredMessages :: postDataObjects.Count = " + postDataObjects.Count );
				// An empty url means no message was usable, so the locker is released right away.
				if ( url == String.Empty )
				{//если  ничего  не выловили,  то  ничего  и  не  высылаем и  блокировку  отпускаем 
					sendLoopParams.MessageLocker.Set();
					return;
				}    //высылаем  только 1 раз:
				string encodedJsonDataArray = SearchHelper.Helper.ConvertToJsonArray( postDataObjects, true );
				CleanMyPCService.Log( "SendStoredMessages :: url = " + url + " encodedJsonDataArray = " + encodedJsonDataArray );
				// The hash is computed over the JSON before URL-encoding, and the body carries it
				// together with the url.
				string calculatedHash = InternetHelper.CalculateHashForTrack( encodedJsonDataArray, url );
				CleanMyPCService.Log( "SendStoredMessages :: calculatedHash = " + calculatedHash );
				encodedJsonDataArray = HttpUtility.UrlEncode( encodedJsonDataArray );
				InternetHelper ih = new InternetHelper();
				ih.RequestCompleted += new EventHandler<InternetEventArgs>( SendDataCompletedCallback );
				// After the POST starts, the locker stays held; SendDataCompletedCallback releases
				// it.
				if ( sendLoopParams.Messages.Count > 0 )
					ih.SendPOSTRequestWithResponse( InternetHelper._systemTrackStats, System.Text.Encoding.UTF8.GetBytes( "url=" + url + "&encodedJsonData=" + encodedJsonDataArray + "&hash=" + calculatedHash ), isBlockingRequest: false );
				else
				{
					sendLoopParams.MessageLocker.Set();
				}
			}
		}

		void SendDataCompletedCallback( object sender, InternetEventArgs e )
		{
			//после  успешной  отправки сообщения удаляем из списка.  в  любом  случае  залоченная  программа  должна разлочиться:
			CleanMyPCService.Log( "== SendDataCompletedCallback ==" );
			System.IO.MemoryStream ms = e.Response as System.IO.MemoryStream;
			if ( ms != null )//значит вернулся ответ и мы можем попробовать прочитать его
			{
				CleanMyPCService.Log( "SendDataCompletedCallback :: ms != null and ms.Seek" );
				ms.Seek( 0, System.IO.SeekOrigin.Begin );
				byte[] data = new byte[ms.Length];
				ms.Read( data, 0, data.Length );
				ms.Close();
				string posRes = System.Text.Encoding.UTF8.GetString( data ).ToLower();
				CleanMyPCService.Log( "SendDataCompletedCallback :: posRes = " + posRes );
				// The reply is compared after lowercasing, so "True" also counts. Any other reply,
				// or a response that is not a MemoryStream, leaves the messages to be resent with
				// the next batch.
				if ( posRes == "true" || posRes == "reset" || posRes == "null" )
					this.sendLoopParams.Messages.Clear();
			}

			// Released whatever the outcome, so later sends and newly added messages are not
			// blocked.
			this.sendLoopParams.MessageLocker.Set();
		}

		#endregion
	}

	public class SendMessageLoopParameters
	{
		public static object LockObject = new object();

		//параметры  thread-а  обработки сообщений
		private Dispatcher currentDispatcher = null;
		private DispatcherPriority sendingLoopPriority = DispatcherPriority.Background;
		private TimeSpan loopDelay = TimeSpan.FromMinutes( 10 );

		//набор сообщений для рассылки
		private List<SendMessageParameters> messages = new List<SendMessageParameters>();
		/// <summary>
		/// Created signaled so the first WaitOne passes; each WaitOne takes it, and each Set lets
		/// exactly one waiter through.
		/// </summary>
		private AutoResetEvent _messageLocker = new AutoResetEvent( true );

		public Dispatcher CurrentDispatcher {
			get { return currentDispatcher; }
			set { currentDispatcher = value; }
		}
		public DispatcherPriority SendingLoopPriority {
			get { return sendingLoopPriority; }
			set { sendingLoopPriority = value; }
		}

		//доступ  к  коллекции  сообщений  будет  открытым
		public List<SendMessageParameters> Messages {
			get { return messages; }
			set { messages = value; }
		}

		public TimeSpan LoopDelay {
			get { return loopDelay; }
			set { loopDelay = value; }
		}

		public AutoResetEvent MessageLocker {
			get { return _messageLocker; }
			set { _messageLocker = value; }
		}

	}

	public class SendMessageParameters
	{
		private string url = "";
		private string data = "";

		public string Url {
			get { return url; }
			set { url = value; }
		}
		public string Data {
			get { return data; }
			set { data = value; }
		}
	}

}
