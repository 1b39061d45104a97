/*
 * Carries a chosen ranking program's name and whether it was reserved or selected.
 */
using System;

namespace Ixtevik.XitAssistant.ViewModel
{
    public class SelectRankingEventArgs : EventArgs
    {
        public bool IsReservation { get; set; } = false;
        public string ProgramName { get; set; } = string.Empty;
    }
}
