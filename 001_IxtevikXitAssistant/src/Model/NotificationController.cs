/*
 * Decides whether to announce the top-ranked program, either on demand or from a repeating timer.
 * Each check fetches the ranking and the currently previewed program at the same time, then drops
 * the candidate when notifications are off, on first launch, once the program has ended, below the
 * count threshold, if already announced for that broadcast type, or if it is being watched.
 * Announced programs are remembered by ID, and ended ones are pruned each time a new one is
 * recorded. Other controllers are reached through ModelManager.GetInstance.
 */
using System.Linq;
using System.Timers;
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Properties;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;

namespace Ixtevik.XitAssistant.Model
{
	public class NotificationController
	{
		private RankingProgramInfo mRecommendedProgram= null;
		/// <summary>
		/// Static, so it is shared by every instance. StartRecommendTimer does nothing while any
		/// instance's timer is set.
		/// </summary>
		private static Timer sRecommendationTimer= null;
		private readonly TimeSpan cRecommendationSpan= Settings.Default.RecommendTimeSpan;
		/// <summary>
		/// The minimum Count for the top entry. For example, a Count of 14 is never announced.
		/// </summary>
		private uint RECOMMEND_COUNT_THRESHOLD = 15;
		/// <summary>
		/// Keyed by ranking ID. The stored entry supplies the BroadcastType compared on repeats and
		/// the EndTime used for pruning.
		/// </summary>
		private Dictionary<ulong,RankingProgramInfo> mNotifiedEventDict= new Dictionary<ulong, RankingProgramInfo>();

		public event EventHandler<RankingProgramInfo> RecommendCurrentEvent;

		public void Initialize()
		{
		}

		public void UnInitialize()
		{
			StopRecommendTimer();
		}

		public async Task RecommendCurrentProgram()
		{
			if (!ModelManager.GetInstance().SettingController.IsNotificationEnabled)
				return;

			// 初回起動時は通知しない
			if (Settings.Default.IsFirstShow)
				return;

			// Both fetches start before the await, so they run concurrently. WhenAll rethrows if
			// either one faults.
			var getRank= ModelManager.GetInstance().ProgramInfoController.GetRankingAsync();
			var getProgram= ModelManager.GetInstance().XitController.GetPreviewProgramInfoAsync();
			await Task.WhenAll( getRank, getProgram );

			// Only the first ranking entry is considered. A null or empty ranking returns quietly.
			var current= getRank.Result?.FirstOrDefault();
			if (current == null)
				return;
			if (current.EndTime <= DateTime.Now)
				return;
			if (current.Count < RECOMMEND_COUNT_THRESHOLD)
				return;
			// The same ID under a different BroadcastType is announced again and replaces the
			// stored entry.
			if ( mNotifiedEventDict.ContainsKey(current.ID) && current.BroadcastType == mNotifiedEventDict[current.ID].BroadcastType )
				return;
			// Recorded before the watching check, so a program skipped because it is being watched
			// is not announced later under the same broadcast type.
			mNotifiedEventDict[current.ID]= current;
			RemovedFinishedEvent();

			// 視聴中の番組なら通知しない
			var now= getProgram.Result;
			BroadcastType nowBroadcast= BroadcastType.None;
			int nowServiceId= 0;
			uint nowEventId= 0;
			if (now != null)
			{
				// For example, "BS" parses to BS and "TR" maps to TD; any other text leaves None.
				if (Enum.TryParse(typeof(BroadcastType), now.broadcast_type, out object parsedBroadcastType))
				{
					nowBroadcast = (BroadcastType)parsedBroadcastType;
				}
				else if(
					now.broadcast_type.Equals("TR"))
				{ 
					nowBroadcast= BroadcastType.TD;
				}
				nowServiceId= now.service_id;
				nowEventId= now.event_id;
			}
			if (current.BroadcastType == nowBroadcast
				&& current.ServiceId == nowServiceId
				&& current.EventId == nowEventId)
				return;

			if (RecommendCurrentEvent != null)
				RecommendCurrentEvent(this, current);
		}

		public void StartRecommendTimer()
		{
			if (sRecommendationTimer != null)
				return;

			sRecommendationTimer = new Timer(cRecommendationSpan);
			sRecommendationTimer.Elapsed += async (s, e) => {
				// A failed fetch only skips this tick; the handler runs on a pool thread, where an
				// exception would end the process.
				try
				{
					await RecommendCurrentProgram();
				}
				catch (Exception)
				{
				}
			};
			sRecommendationTimer.AutoReset = true;
			sRecommendationTimer.Start();
		}

		/// <summary>
		/// Only an enabled timer is stopped, disposed and cleared.
		/// </summary>
		public void StopRecommendTimer()
		{
			if (sRecommendationTimer != null && sRecommendationTimer.Enabled)
			{
				sRecommendationTimer.Stop();
				sRecommendationTimer.Dispose();
				sRecommendationTimer = null;
			}
		}

		/// <summary>
		/// Lets the same program be announced again on a later check.
		/// </summary>
		public void RemoveFromNotifiedEvent(ulong id)
		{
			if (mNotifiedEventDict.ContainsKey(id))
				mNotifiedEventDict.Remove(id);
		}

		private void SelectRecommendedProgram()
		{
			if (mRecommendedProgram == null)
				return;

			var xit = ModelManager.GetInstance().XitController;
			xit.Preview(mRecommendedProgram.BroadcastType, mRecommendedProgram.ServiceId);

			mRecommendedProgram = null;
		}

		private string RemoveARIBChar(string originalText)
		{
			return new string(originalText.ToCharArray().Where(c => (c < 0xE000 || 0xF8FF < c)).ToArray());
		}

		private void RemovedFinishedEvent()
		{
			// Keys are collected first, because removing from a Dictionary while enumerating it
			// throws.
			var removeTargetIdList = new List<ulong>();
			foreach (var item in mNotifiedEventDict)
			{
				if (item.Value.EndTime <= DateTime.Now)
				{
					removeTargetIdList.Add(item.Key);
				}
			}

			foreach (var id in removeTargetIdList)
			{
				mNotifiedEventDict.Remove(id);
			}
		}
	}
}
