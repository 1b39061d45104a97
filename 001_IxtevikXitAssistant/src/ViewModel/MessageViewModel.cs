/*
 * Base class for one message panel, tagged with its MessageType. It turns a recognized Order into
 * a response string from Resources, and lets subclasses ask the main window to activate by raising
 * RequestActivateWindowEvent. MainWindowViewModel subscribes to that event for three panels.
 */
using Ixtevik.XitAssistant.Model;
using Ixtevik.XitAssistant.Properties;
using System;


namespace Ixtevik.XitAssistant.ViewModel
{
    public class MessageViewModel : ViewModelBase
    {
        public MessageViewModel(MessageType messageType)
        {
            this.MessageType = messageType;
        }
        /// <summary>
        /// MainWindowViewModel subscribes to this event for the two ranking panels and the voice
        /// panel.
        /// </summary>
        public event EventHandler? RequestActivateWindowEvent;

        public MessageType MessageType { get; set; }
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// A null order gives the can't-execute error. For a Service order, ServiceName plus the
        /// selection suffix is used when ServiceInfo is set, and the no-service error otherwise.
        /// Any order type not listed returns an empty string.
        /// </summary>
        protected string GetMessageFromOrder(Order? order)
        {
            string message = string.Empty;
            if(order == null)
            {
                return Resources.MSG_ERR_CAN_NOT_EXECUTE;
            }

            switch(order.OrderType)
            {
                case Common.OrderType.Unclassifiable:
                   message = Resources.MSG_ERR_CAN_NOT_EXECUTE;
                    break;

                case Common.OrderType.Preview:
                    message = Resources.MSG_RES_TV_ON;
                    break;

                case Common.OrderType.Standby:
                    message = Resources.MSG_RES_TV_OFF;
                    break;

                case Common.OrderType.Service:
                    if(order.ServiceInfo == null)
                    {
                        message = Resources.MSG_ERR_NO_SERVICE;
                    }
                    else
                    {
                        message = order.ServiceName + " " + Resources.MSG_RES_SELECT_SERVICE;
                    }
                    break;

                case Common.OrderType.EPG:
                    message = Resources.MSG_RES_EPG;
                    break;

                case Common.OrderType.RecList:
                    message = Resources.MSG_RES_REC_LIST;
                    break;

                case Common.OrderType.RsvList:
                    message = Resources.MSG_RES_RESERVE_LIST;
                    break;

                case Common.OrderType.StartDirectRec:
                    message = Resources.MSG_RES_START_REC;
                    break;

                case Common.OrderType.Ranking:
                    message = Resources.MSG_RES_PREVIEW_RANK;
                    break;

                case Common.OrderType.ReservationRanking:
                    message = Resources.MSG_RES_RESERVE_RANK;
                    break;
            }

            return message;
        }

        /// <summary>
        /// With no subscribers, the null check turns the request into a no-op.
        /// </summary>
        protected void RequestActivateWindow()
        {
            if (RequestActivateWindowEvent != null)
            {
                RequestActivateWindowEvent(this, EventArgs.Empty);
            }
        }
    }
}
