/*
 * Maps the progress of one chunk of a job onto the job's overall percentage: SetupFlags stores
 * where the chunk starts and how many points it spans.
 */
using System;

namespace Core.SyncLogic
{
	internal class JobProgressHelper
	{
		private int _progressBaseline;
		private int _progressChunkAmount;

		public void SetupFlags(int baseline, int chunkAmount)
		{
			_progressBaseline = baseline;
			_progressChunkAmount = chunkAmount;
		}

		/// <summary>
		/// E.g. baseline 40, chunk 20, 50% gives 0.5 × 20 + 40 = 50; before SetupFlags both fields
		/// are 0.
		/// </summary>
		internal int GetTotalProgressComplete(int percentCompleteForCurrentChunk)
		{
			var decValue = (double)percentCompleteForCurrentChunk/100;
			var chunkCompleted = decValue*_progressChunkAmount;
			var totalcompleted = chunkCompleted + _progressBaseline;

			return Convert.ToInt32(totalcompleted);
		}

		internal int GetTotalProgressComplete(int totalItems, int itemsProcessed)
		{
			return GetTotalProgressComplete(CalculatePercentCompleteForCurrentTask(totalItems, itemsProcessed));
		}
		/// <summary>
		/// Gives itemsProcessed × 100 / totalItems: 50 of 200 gives 200/50 = 4, then 100/4 = 25;
		/// zero or negative counts give 0.
		/// </summary>
		internal static int CalculatePercentCompleteForCurrentTask(int totalItems, int itemsProcessed)
		{
			if (totalItems > 0 && itemsProcessed > 0)
			{
				var decValue = (double)totalItems/(double)itemsProcessed;

				return Convert.ToInt32(100/decValue);
			}

			return 0;
		}
	}
}
