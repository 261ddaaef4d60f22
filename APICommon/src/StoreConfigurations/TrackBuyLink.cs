/*
 * A plain field bag for one track's buy link and how to request it.
 */
namespace APICommon.StoreConfigurations
{
	public class TrackBuyLink
	{
		public string Artist;
		public string Title;
		public string URL;
		public string Text;
		public string RequestMethod;
		public string PostData;
	}
}
