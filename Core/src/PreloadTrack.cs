/*
 * Pairs one track with a list of track list types; it holds data only.
 */
using System.Collections.Generic;
using System.Web;

namespace Core
{
	public class PreloadTrack
	{
		public APICommon.Common.DLL_Track Track;
		public List<TrackListType> TrackListTypes;
	}
}
