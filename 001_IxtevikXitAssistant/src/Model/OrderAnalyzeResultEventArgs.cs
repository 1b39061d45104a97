/*
 * Carries the input text, its parsed order and the first-order flag.
 */
namespace Ixtevik.XitAssistant.Model
{
	public class OrderAnalyzeResultEventArgs
	{
		public string UserOrderText { get; set; }
		public Order AnalyzedOrder { get; set; }
		public bool IsFirstOrder { get; set; }
	}
}
