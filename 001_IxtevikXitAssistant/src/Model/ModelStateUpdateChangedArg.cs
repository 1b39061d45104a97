/*
 * Plain settable event data. Nothing here checks the four values or ties them together, so whoever
 * raises the event must fill them in.
 */
using System;
using Ixtevik.XitAssistant.Common;

namespace Ixtevik.XitAssistant.Model
{
    /// <summary>
    /// モデル状態変更通知の引数
    /// </summary>
    public class ModelStateUpdateChangedArg : EventArgs
    {
        public ModelState State { get; set; }
        public bool ExecuteOrder { get; set; }
        public OrderType HandledOrderType { get; set; }
        public ReturnCode OrderResult { get; set; }
    }
}
