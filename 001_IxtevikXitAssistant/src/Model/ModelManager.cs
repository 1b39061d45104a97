/*
 * ModelManager is a singleton, created on the first call to GetInstance, that owns one instance of
 * each controller. It forwards their events through its own public events and keeps a ModelState
 * that it reports through ModelStateChanged. Initialize must run first: it wires the handlers,
 * starts every controller, loads the service list, and only then moves to Idle and starts
 * listening for the keyword. A final speech result goes through ProcessUserInput, which has
 * OrderController interpret it against the cached service list and then passes the order to
 * ExecuteOrderAsync. ExecuteOrderAsync dispatches the order to XitController or
 * ProgramInfoController, returns to Idle and resumes keyword listening. The service list is stored
 * both here and in ProgramInfoController, and the outcome of loading it is published as
 * ServiceListState.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Properties;
using static Ixtevik.XitAssistant.Properties.Resources;

namespace Ixtevik.XitAssistant.Model
{
	public class ModelManager : ModelBase
	{
		/// <summary>
		/// Set before the first await in Initialize, so a second call made while the first is still
		/// running returns at once.
		/// </summary>
		private bool IsInitialized { get; set; } = false;
		private SpeechRecognizerController mSpeechRecognizerController;
		private OrderController mOrderController;
		private XitController mXitController;
		private ProgramInfoController mProgramInfoController;
		private NotificationController mNotificationController;
		private SettingController mSettingController;
		private ModelState mModelState;
		private List<string> mServiceNames;
		/// <summary>
		/// The service list handed to OrderController for matching spoken service names.
		/// UpdateServiceList replaces its whole contents.
		/// </summary>
		private ThreadSafeList<ServiceInfo> mServiceInfos;
		private ServiceListState mServiceListState;
		private CancellationTokenSource mCancellationTokenSource;

		public SpeechRecognizerController SpeechRecognizerController { get { return mSpeechRecognizerController; } }
		public OrderController OrderController { get { return mOrderController; } }
		public XitController XitController { get { return mXitController; } }
		public ProgramInfoController ProgramInfoController { get { return mProgramInfoController; } }
		public NotificationController NotificationController { get { return mNotificationController; } }
		public SettingController SettingController { get { return mSettingController; } }
		/// <summary>
		/// Starts as StartingUp, which turns RecommendCurrentProgram and a non-initializing
		/// UpdateServiceList into no-ops until Initialize sets Idle. Assigning this property
		/// directly raises no ModelStateChanged; only UpdateModelState does.
		/// </summary>
		public ModelState ModelState { get; set;} = ModelState.StartingUp;
		/// <summary>
		/// While true, final recognition results are dropped before ProcessUserInput. Direct calls
		/// to ProcessUserInput or ProcessUserInputToRecommend still work.
		/// </summary>
		public bool PauseNormalVoiceOrder { get; set; } = false;

		public event EventHandler<ModelStateUpdateChangedArg> ModelStateChanged;
		public event EventHandler<string> VoiceHypothesisGenerated;
		public event EventHandler<string> VoiceOrderDetected;
		public event EventHandler<OrderAnalyzeResultEventArgs> NotifyUserOrderAnalyzed;
		public event EventHandler<GetRankingEventArgs> GetRankingEvent;
		public event EventHandler VoiceOrderTimeout;
		public event EventHandler PrivacyStatementDeclined;
		public event EventHandler NotifyOrderRecognitionStartBlocked;
		public event EventHandler<RankingProgramInfo> NotifyRankingCurrentProgram;
		public event EventHandler<string> NotifyRecommendContentSelected;
		public event EventHandler<ServiceListState> NotifyServiceListStateChanged;

		/// <summary>
		/// Notifies only on a real change. For example, two timed-out fetches in a row raise
		/// NotifyServiceListStateChanged once.
		/// </summary>
		public ServiceListState ServiceListState
		{
			get { return mServiceListState; }
			set
			{
				if( mServiceListState != value )
				{
					mServiceListState= value;
					if( NotifyServiceListStateChanged != null )
						NotifyServiceListStateChanged( this, value );
				}
			}
		}

		public static ModelManager GetInstance()
		{
			if( sInstance == null )
				sInstance = new ModelManager();
			return sInstance;
		}
		/// <summary>
		/// Only builds the controllers. No event is wired until Initialize, so nothing raised
		/// before then reaches ModelManager.
		/// </summary>
		private ModelManager()
		{
			mSpeechRecognizerController= new SpeechRecognizerController();
			mOrderController= new OrderController();
			mXitController= new XitController();
			mProgramInfoController= new ProgramInfoController();
			mNotificationController= new NotificationController();
			mSettingController= new SettingController();
			mServiceNames= new List<string>();
			mServiceInfos= new ThreadSafeList<ServiceInfo>();
			mCancellationTokenSource= new CancellationTokenSource();
		}

		~ModelManager()
		{
			UnInitialize();
		}

		static ModelManager sInstance;
		/// <summary>
		/// Handlers are attached before the recognizer starts, so recognizer state changes raised
		/// during startup already update ModelState.
		/// </summary>
		public async Task Initialize()
		{
			if (IsInitialized)
				return;

			// ModelState already defaults to StartingUp, so on the first call this raises no
			// event: the state is unchanged and there is no order outcome.
			UpdateModelState( ModelState.StartingUp );

			IsInitialized= true;

			mSpeechRecognizerController.OrderRecognitionStartBlocked+= SpeechRecognizerControllerOrderRecognitionStartBlocked;
			mSpeechRecognizerController.SpeechRecognizeStateChangedEvent+= SpeechRecognizerControllerSpeechRecognizeStateChangedEvent;
			mSpeechRecognizerController.VoiceOrderTimeoutEvent+= SpeechRecognizerControllerVoiceOrderTimeoutEvent;
			mSpeechRecognizerController.PrivacyStatementDeclinedEvent += SpeechRecognizerControllerPrivacyStatementDeclinedEvent;
			mSpeechRecognizerController.HypothesisGeneratedEvent += SpeechRecognizerControllerHypothesisGeneratedEvent;
			mSpeechRecognizerController.ResultGenerated+= SpeechRecognizerControllerResultGenerated;
			mOrderController.InterpretOrderStateChangedEvent+= OrderControllerInterpretOrderStateChangedEvent;
			mNotificationController.RecommendCurrentEvent+= NotificationControllerRecommendCurrentEvent;

			// takes a long time
			await mSpeechRecognizerController.InitializeAsync();

			mOrderController.Initialize();
			mXitController.Initialize();
			mProgramInfoController.Initialize();
			mNotificationController.Initialize();

			// UpdateServiceList(true) bypasses its own StartingUp guard. Idle has to be set before
			// StartWaitKeyword, which starts listening only in Idle.
			await Task.Run(async () => {
				await UpdateServiceList(true);
				UpdateModelState(ModelState.Idle);
				StartWaitKeyword();
			});
		}

		/// <summary>
		/// Re-raised with ModelManager as the sender. The forwarders below pass the recognizer's
		/// original sender instead.
		/// </summary>
		private void SpeechRecognizerControllerOrderRecognitionStartBlocked(object sender, EventArgs e)
		{
			if (NotifyOrderRecognitionStartBlocked != null)
				NotifyOrderRecognitionStartBlocked(this, e);
		}
		private void SpeechRecognizerControllerVoiceOrderTimeoutEvent( object sender, EventArgs e )
		{
			VoiceOrderTimeout?.Invoke( sender, e );
		}
		private void SpeechRecognizerControllerPrivacyStatementDeclinedEvent(object sender, EventArgs e)
		{
			PrivacyStatementDeclined?.Invoke(sender, e);
		}
		private void SpeechRecognizerControllerHypothesisGeneratedEvent(object sender, string arg)
		{
			VoiceHypothesisGenerated?.Invoke(sender, arg);
		}

		/// <summary>
		/// Handlers are detached before the recognizer shuts down, so events raised during teardown
		/// are not forwarded.
		/// </summary>
		public async Task UnInitialize()
		{
			mSpeechRecognizerController.OrderRecognitionStartBlocked-= SpeechRecognizerControllerOrderRecognitionStartBlocked;
			mSpeechRecognizerController.PrivacyStatementDeclinedEvent-= SpeechRecognizerControllerPrivacyStatementDeclinedEvent;
			mSpeechRecognizerController.VoiceOrderTimeoutEvent-= SpeechRecognizerControllerVoiceOrderTimeoutEvent;
			mSpeechRecognizerController.ResultGenerated-= SpeechRecognizerControllerResultGenerated;
			mSpeechRecognizerController.SpeechRecognizeStateChangedEvent-= SpeechRecognizerControllerSpeechRecognizeStateChangedEvent;
			mSpeechRecognizerController.HypothesisGeneratedEvent-= SpeechRecognizerControllerHypothesisGeneratedEvent;
			mOrderController.InterpretOrderStateChangedEvent-= OrderControllerInterpretOrderStateChangedEvent;
			mNotificationController.RecommendCurrentEvent-= NotificationControllerRecommendCurrentEvent;
			await mSpeechRecognizerController.UnInitializeAsync();
			mOrderController.UnInitialize();
			mXitController.UnInitialize();
			mProgramInfoController.UnInitialize();
			mNotificationController.UnInitialize();
		}

		/// <summary>
		/// Starts listening only when the mic is enabled and the model is Idle. For example, a call
		/// made during AnalyzingOrder does nothing.
		/// </summary>
		public void StartWaitKeyword()
		{
			if ( SettingController.IsMicEnabled && ModelState == ModelState.Idle )
				mSpeechRecognizerController.StartWaitingKeyword(true);
		}

		public void StopWaitKeyword()
		{
			mSpeechRecognizerController.StopWaitingKeyword(true);
		}

		/// <summary>
		/// Skipped while starting up and for every service-list state other than Available,
		/// including NoServices.
		/// </summary>
		public async Task RecommendCurrentProgram()
		{
			if ( ModelState == ModelState.StartingUp )
				return;

			if (ServiceListState != ServiceListState.Available)
				return;

			await mNotificationController.RecommendCurrentProgram();
		}

		public void StartRecommendTimer()
		{
			mNotificationController.StartRecommendTimer();
		}

		public void StopRecommendTimer()
		{
			mNotificationController.StopRecommendTimer();
		}

		/// <summary>
		/// Brackets the interpretation with AnalyzingOrder and Idle, without executing the order.
		/// </summary>
		public async Task<Order> GetOrderCommandAsync(CancellationToken cancellationToken, string inputSource)
		{
			UpdateModelState(ModelState.AnalyzingOrder);
			Order order = await OrderController.GetCommandAsync(cancellationToken, inputSource, mServiceInfos.GetList() );
			UpdateModelState(ModelState.Idle);
			return order;
		}

		/// <summary>
		/// Throws on a null order. Otherwise it raises an ExecutingOrder event tagged with the
		/// order type, dispatches the order, then reports Idle with the result and resumes keyword
		/// listening.
		/// </summary>
		public async Task<ReturnCode> ExecuteOrderAsync(CancellationToken cancellationToken, Order order)
		{
			if( order == null )
				throw new ArgumentNullException(nameof(order));

			// The Order constructor leaves ServiceInfo null when the spoken name contained
			// NO_SERVICE or matched no service.
			if (order.OrderType == OrderType.Service && order.ServiceInfo==null)
			{
				UpdateModelState(ModelState.Idle, true, OrderType.Service, ReturnCode.NoService);
				StartWaitKeyword();
				return ReturnCode.NoService;
			}

			UpdateModelState(ModelState.ExecutingOrder, true, order.OrderType);

			ReturnCode result= ReturnCode.OK;
			switch (order.OrderType)
			{
				// These types are sent to the launcher as Order.CommandForLauncher. For Service,
				// that text includes the matched service's ID.
				case OrderType.Preview:
				case OrderType.Standby:
				case OrderType.Service:
				case OrderType.EPG:
				case OrderType.RecList:
				case OrderType.RsvList:
					GetInstance().XitController.ExecuteOrder(order.CommandForLauncher);
					result = ReturnCode.OK;
					break;
				// Null data gives Failed. Otherwise the data goes to GetRankingEvent subscribers,
				// and the result stays OK whether or not any are attached.
				case OrderType.Ranking:
					var rankingData = await ProgramInfoController.GetRankingAsync();
					if (rankingData == null)
					{
						result = ReturnCode.Failed;
						break;
					}
					else if (GetRankingEvent != null)
					{
						var ev= new GetRankingEventArgs( RankingType.Preview, rankingData );
						GetRankingEvent?.Invoke(this, ev);
					}
					else
					{
						result = ReturnCode.OK;
					}
					break;
				// Same flow as Ranking, but tagged RankingType.Reservation.
				case OrderType.ReservationRanking:
					var reservationRankingData = await ProgramInfoController.GetReservationRankingAsync();
					if( reservationRankingData == null )
					{
						result = ReturnCode.Failed;
						break;
					}
					else if( GetRankingEvent != null )
					{
                        var ev = new GetRankingEventArgs(RankingType.Reservation, reservationRankingData);
                        GetRankingEvent?.Invoke(this, ev);
                    }
                    else
                    {
                        result = ReturnCode.OK;
                    }
                    break;
				// Sent as literal text, because CommandForLauncher returns an empty string for
				// this type.
				case OrderType.StartDirectRec:
					GetInstance().XitController.ExecuteOrder("StartDirectRec");
					result = ReturnCode.OK;
					break;
				// Broadcast, Recommend and StopRec are not listed above, so they also end here
				// with NotSupportedOrder.
				case OrderType.Unclassifiable:
				default:
					result = ReturnCode.NotSupportedOrder;
					break;
			}
			
			UpdateModelState(ModelState.Idle, true, order.OrderType, result);
			StartWaitKeyword();

			return result;
		}

		/// <summary>
		/// Outside startup, calls made while StartingUp are ignored. If the fetch fails, both
		/// cached lists keep their previous contents and only ServiceListState changes.
		/// </summary>
		public async Task UpdateServiceList(bool initializing= false)
		{
			if (!initializing && ModelState == ModelState.StartingUp)
				return;

			var(list,result)= await mXitController.GetSelectableServicesAsync();
			if (result != ReturnCode.OK || list == null)
			{
				if(result==ReturnCode.Timeout)
					ServiceListState= ServiceListState.AcquisitionTimedOut;
				else
					ServiceListState= ServiceListState.AcquisitionFailed;

				return;
			}

			// Both copies are refilled from the same list, so name matching here and
			// ProgramInfoController see identical services.
			mServiceInfos.Clear();
			mProgramInfoController.ServiceInfos.Clear();
			mServiceInfos.AddRange(list);
			mProgramInfoController.ServiceInfos.AddRange(list);

			// An empty list still clears the previous services, but order recognition stays
			// blocked.
			if (list.Count == 0)
			{
				ServiceListState= ServiceListState.NoServices;
				return;
			}

			ServiceListState= ServiceListState.Available;

			// Only a non-empty list lifts the block on starting order recognition.
			SpeechRecognizerController.BlockOrderRecognitionStart= false;
		}

		private async void SpeechRecognizerControllerResultGenerated(object sender, string text)
		{
			if ( PauseNormalVoiceOrder )
				return;

			await ProcessUserInput(text);
		}

		/// <summary>
		/// Keyword waiting is stopped with false here, unlike StopWaitKeyword, which passes true.
		/// </summary>
		public async Task ProcessUserInput( string userInput )
		{
			mSpeechRecognizerController.StopWaitingKeyword(false);
			UpdateModelState(ModelState.AnalyzingOrder);
			Order order= await mOrderController.GetCommandAsync( mCancellationTokenSource.Token, userInput, mServiceInfos.GetList() );

			// Read before it is cleared, so only the first processed input reports IsFirstOrder
			// true. Clearing it also lets NotificationController start recommending, since it
			// skips while IsFirstShow is set.
			bool firstCall= Settings.Default.IsFirstShow;
			if( firstCall )
			{
				Settings.Default.IsFirstShow= false;
				Settings.Default.Save();
			}

			// Subscribers receive the analysis even when the order is null or unusable, before it
			// is rejected below.
			if ( NotifyUserOrderAnalyzed != null )
			{
				var ev= new OrderAnalyzeResultEventArgs
				{
					UserOrderText= userInput, 
					AnalyzedOrder= order,
					IsFirstOrder= firstCall,
				};
				NotifyUserOrderAnalyzed( this, ev );
			}

			// Service orders without a matched service are rejected here as Unclassifiable, so
			// ExecuteOrderAsync's NoService branch is not reached from this path.
			if ( order == null || 
				( order.OrderType == OrderType.Service && order.ServiceInfo == null ) )
			{
				UpdateModelState(ModelState.Idle, true, OrderType.Unclassifiable, ReturnCode.NotSupportedOrder);
				// Checks only the mic setting, not StartWaitKeyword's Idle condition; ModelState
				// is already Idle at this point.
				if ( SettingController.IsMicEnabled )
					mSpeechRecognizerController.StartWaitingKeyword(true);
				return;
			}
			UpdateModelState(ModelState.Idle);

			await ExecuteOrderAsync(mCancellationTokenSource.Token, order);
		}

		/// <summary>
		/// Asks OrderController to pick one of the ranking entries from the user's words and
		/// publishes the returned index text. No order is executed. A null index is rejected the
		/// same way as an unusable order in ProcessUserInput.
		/// </summary>
		public async Task ProcessUserInputToRecommend( string userInput, IEnumerable<RankingProgramInfo> rankingProgramInfos )
		{
			mSpeechRecognizerController.StopWaitingKeyword(false);
			UpdateModelState(ModelState.AnalyzingOrder);
			string answerIndex= await mOrderController.GetContentIndexAsyncToRecommend( mCancellationTokenSource.Token, userInput, rankingProgramInfos );
			if ( answerIndex == null )
			{
				UpdateModelState(ModelState.Idle, true, OrderType.Unclassifiable, ReturnCode.NotSupportedOrder);
				if ( SettingController.IsMicEnabled )
					mSpeechRecognizerController.StartWaitingKeyword(true);
				return;
			}
			if ( NotifyRecommendContentSelected != null )
			{
				NotifyRecommendContentSelected( this, answerIndex );
			}

			UpdateModelState(ModelState.Idle);
		}

		private async Task ExecuteSendOrderAsync(string inputOrder)
		{
			mCancellationTokenSource= new CancellationTokenSource();
			var order= await GetOrderCommandAsync(mCancellationTokenSource.Token, inputOrder);
			if (order == null)
				return;
			await ExecuteOrderAsync(mCancellationTokenSource.Token, order);
		}

		/// <summary>
		/// Recognizer states without a mapping are ignored. Repeated states raise nothing, because
		/// UpdateModelState skips unchanged states.
		/// </summary>
		private void SpeechRecognizerControllerSpeechRecognizeStateChangedEvent(object sender, SpeechRecognizeState state)
		{
			switch (state)
			{
				case SpeechRecognizeState.Idle:
					UpdateModelState( ModelState.Idle ); 
					break;
				case SpeechRecognizeState.WaitingKeyword:
					UpdateModelState( ModelState.WaitingVoiceKeyword );
					break;
				case SpeechRecognizeState.WaitingOrder:
					UpdateModelState( ModelState.WaitingVoiceOrder );
					break;
				default:
					break;
			}
		}
		private void OrderControllerInterpretOrderStateChangedEvent(object sender, InterpretOrderState state)
		{
			switch (state)
			{
				case InterpretOrderState.AnalysisCanceled:
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// No event is raised when the state is unchanged, unless it carries an order outcome, such
		/// as an Idle result after Idle.
		/// </summary>
		private void UpdateModelState( 
			ModelState state, 
			bool executeOrder= false, 
			OrderType executedOrder= OrderType.Unclassifiable,
			ReturnCode orderResult= ReturnCode.NotSupportedOrder )
		{
			// For example, an order outcome reported as Idle while the model is already Idle still
			// notifies, because executeOrder is true.
			if (ModelState == state && !executeOrder )
				return;

			ModelState= state;

			if ( ModelStateChanged != null )
			{
				var modelState= new ModelStateUpdateChangedArg
				{
					State= state, 
					ExecuteOrder= executeOrder, 
					HandledOrderType= executedOrder,
					OrderResult= orderResult
				};
				ModelStateChanged(this, modelState );
			}
		}

		/// <summary>
		/// Re-raised with NotificationController as the sender, not ModelManager.
		/// </summary>
		private void NotificationControllerRecommendCurrentEvent(object sender, RankingProgramInfo e)
		{
			NotifyRankingCurrentProgram?.Invoke(sender, e);
		}
	}
}
