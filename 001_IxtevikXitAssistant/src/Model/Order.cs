/*
 * Parses a space-separated command string into an order type and, for Service commands, a matching
 * ServiceInfo from the supplied list. It can also rebuild a launcher command from them. Null or
 * empty input, or an unknown first word, leaves the type Unclassifiable.
 */
using System.Collections.Generic;
using Ixtevik.XitAssistant.Common;

namespace Ixtevik.XitAssistant.Model
{
	public class Order
	{
		private OrderType mOrderType= OrderType.Unclassifiable;

		private BroadcastType mBroadcastType= BroadcastType.None;
		/// <summary>
		/// A matched service overrides the parsed broadcast, so Service orders take it from the
		/// service and Broadcast orders take it from the second word.
		/// </summary>
		public BroadcastType BroadcastType 
		{ 
			get 
			{
				if( mServiceInfo == null )
					return mBroadcastType;
				else
					return mServiceInfo.BroadcastType;
			} 
		}
		public uint ServiceId 
		{
			get 
			{
				if( mServiceInfo == null )
					return 0;
				else
					return mServiceInfo.ServiceID;
			} 
		}
		public string ServiceName 
		{
			get 
			{
				if( mServiceInfo == null )
					return string.Empty;
				else
					return mServiceInfo.ServiceName;
			} 
		}

		private ServiceInfo mServiceInfo= null;
		public ServiceInfo ServiceInfo { get { return mServiceInfo; } }

		/// <summary>
		/// For a Service order matched to a service with ServiceID 101, this gives "Preview", the
		/// broadcast name and "101". Ranking, Recommend, StartDirectRec, StopRec,
		/// ReservationRanking and Unclassifiable give an empty string.
		/// </summary>
		public string CommandForLauncher
		{
			get
			{
				string command= string.Empty;
				switch( mOrderType )
				{
				case OrderType.Preview:
					command= OrderType.Preview.GetEnumToName();
					break;
				case OrderType.Standby:
					command= OrderType.Standby.GetEnumToName();
					break;
				case OrderType.Broadcast:
					command= "Preview " + BroadcastType.GetEnumToName();
					break;
				case OrderType.Service:
					command= $"Preview {BroadcastType.GetEnumToName()} {ServiceId}";
					break;
				case OrderType.EPG:
					command= OrderType.EPG.GetEnumToName();
					break;
				case OrderType.RecList:
					command= OrderType.RecList.GetEnumToName();
					break;
				case OrderType.RsvList:
					command= OrderType.RsvList.GetEnumToName();
					break;
				default:
					break;
				}
				return command;
			}
		}

		public OrderType OrderType { get { return mOrderType; } }

		public Order(string orderString, List<ServiceInfo> serviceInfos)
		{
			if( string.IsNullOrEmpty( orderString ) )
				return;

			// The first word selects the type. Later words are read only by Broadcast and Service.
			string[] splitOrder= orderString.Split(' ');
			string command= splitOrder[0];

			switch ( command )
			{
			case "Preview":
				mOrderType= OrderType.Preview;
				break;
			case "Standby":
				mOrderType= OrderType.Standby;
				break;
			case "EPG":
				mOrderType= OrderType.EPG;
				break;
			case "RecList":
				mOrderType= OrderType.RecList;
				break;
			case "RsvList":
				mOrderType= OrderType.RsvList;
				break;
			case "Broadcast":
				// "Broadcast BS" becomes Broadcast with BS, while "Broadcast" alone or "Broadcast
				// XX" stays Unclassifiable.
				if( splitOrder.Length < 2 )
					break;
				string broadCast= splitOrder[1];
				switch ( broadCast )
				{
				case "TD":
					mOrderType= OrderType.Broadcast;
					mBroadcastType= BroadcastType.TD;
					break;
				case "BS":
					mOrderType= OrderType.Broadcast;
					mBroadcastType= BroadcastType.BS;
					break;
				case "CS":
					mOrderType= OrderType.Broadcast;
					mBroadcastType= BroadcastType.CS;
					break;
				default:
					break;
				}
				break;
			case "Service":
				if( splitOrder.Length < 2 )
					break;
				// Only the second word is used, so a name containing a space is cut to its first
				// word.
				string serviceName= splitOrder[1]; // for local STT
				// The type is set before matching, so a name with no match yields Service with a
				// null ServiceInfo.
				mOrderType= OrderType.Service;
				if( ! serviceName.Contains( "NO_SERVICE" ) )
				{
					// perfect matching
					foreach (var service in serviceInfos)
					{
						// An exact, case-sensitive comparison in which the first service in list
						// order wins.
						if( service.ServiceName.Equals( serviceName ) ) 
						{
							mServiceInfo= service;
							return;
						}
					}

					// rough matching
					var ci = System.Globalization.CultureInfo.InvariantCulture.CompareInfo;
					foreach( var service in serviceInfos )
					{
						if (ci.IndexOf(service.ServiceName, serviceName, 
							System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreWidth) >= 0)
						{
							mServiceInfo= service;
							return;
						}
					}
				}
				break;
			case "Ranking":
				mOrderType= OrderType.Ranking;
				break;
			case "Recommend":
				mOrderType= OrderType.Recommend;
				break;
			case "StartDirectRec":
				mOrderType= OrderType.StartDirectRec;
				break;
			case "StopRec":
				mOrderType= OrderType.StopRec;
				break;
			case "ReservationRanking":
				mOrderType = OrderType.ReservationRanking;
				break;
			default:
				break;
			}
		}
	}
}
