/*
 * Checks whether a URI's host is on a fixed list of store and media sites, accepting the listed
 * host itself or any subdomain of it.
 */
using System;
using System.Collections.Generic;

namespace APICommon.Common
{
	public static class CommonHelper
	{
        public static bool IsValidForwardTargetDomain(Uri uri)
        {            
            // First an exact match, then a match on "." plus a listed host. For example,
            // "uk.bandcamp.com" passes through "bandcamp.com", but "fakebandcamp.com" fails
            // because the dot is required.
            bool result = ValidTargetDomains.Contains(uri.Host);
            foreach (string domain in ValidTargetDomains)
            {
                if (uri.Host.EndsWith("." + domain))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

		private static readonly List<string> ValidTargetDomains = new List<string>()
		{
			"www.amazon.com",
			"www.djtunes.com",
			"itunes.apple.com",
			"www.trackitdown.net",
			"www.traxsource.com",
			"www.whatpeopleplay.com",
			"pro.beatport.com",
			"www.beatport.com",
			"www.junodownload.com",
			"soundeo.com",			
			"www.dubseed.com",
			"soundcloud.com",
			"www.youtube.com",
			"www.google.co.uk",
            "bandcamp.com",
            "boomkat.com"
		};
	}
}
