/*
 * Describes each supported store as a fixed set of values and turns its stored cart URLs into
 * usable links. The abstract base declares the values and does the URL work. Each concrete class
 * overrides every property with a getter that returns a constant and an empty setter, so
 * assignments are silently dropped. GetViewCartURL and GetCartLoginURL first pass the stored URL
 * through DoUrlRewrites, which only one class changes, and then through AddAffiliateTag, so any
 * affiliate parameter lands on the rewritten URL. The Stems classes derive from a store class and
 * replace only Key and FriendlyName.
 */
using System;
using APICommon;
using APICommon.Common;

namespace APICommon.StoreConfigurations
{
	// Configuration classes to provide a minimal level of seperation between code and config where currently lying unavoidably in parallel.
	public abstract class StoreConfiguration
	{	
		/// <summary>
		/// StoreConfigurationFactory matches Key with ordinal string equality, both in its switch
		/// and against track source names, so each subclass's value must equal those strings
		/// character for character.
		/// </summary>
		public abstract string Key{get;set;} 
		public abstract string FriendlyName{get;set;} 
		/// <summary>
		/// AddAffiliateTag acts only when this is true and AffiliateTag is non-empty; AffiliateTag
		/// is passed to URLStructure.UpdateParameter as the parameter name and AffiliateId as its
		/// value.
		/// </summary>
		public abstract bool UseAffiliateTag{get;set;} 
		public abstract string AffiliateTag{get;set;}
		public abstract string AffiliateId{get;set;} 
		/// <summary>
		/// These are protected, so callers reach the stored cart URLs only through GetViewCartURL
		/// and GetCartLoginURL, which apply both the rewrite and the tagging.
		/// </summary>
		protected abstract string ViewCartURL{get;set;} 
		protected abstract string CartLoginURL{get;set;} 
		public abstract bool CartRequiresLogin{get;set;}

		public string GetViewCartURL()
		{
			return AddAffiliateTag(DoUrlRewrites(this.ViewCartURL));
		}
		
		public string GetCartLoginURL()
		{
			return AddAffiliateTag(DoUrlRewrites(this.CartLoginURL));
		}

		/// <summary>
		/// Returns the input unchanged, null included, when tagging is off or AffiliateTag is null
		/// or empty. Otherwise the URL is parsed into a URLStructure, the parameter named by
		/// AffiliateTag is given AffiliateId, and GetUrl supplies the rebuilt string.
		/// </summary>
		public string AddAffiliateTag(string url)
		{
			if ((url != null) && this.UseAffiliateTag && (!String.IsNullOrEmpty(this.AffiliateTag))) {
				URLStructure us = new URLStructure(url);
				us.UpdateParameter(this.AffiliateTag, this.AffiliateId);
				string urlAffiliated = us.GetUrl();
				return urlAffiliated;
			} else {
				return url;
			}
		}

		/// <summary>
		/// The base version returns the URL as given. It is internal and virtual:
		/// StoreConfigurationFactory.GetBuyLinks calls it directly on track URLs without tagging,
		/// and an override changes both cart URLs and buy links.
		/// </summary>
		internal virtual string DoUrlRewrites(string url)
		{
			return url;
		}
	}
	
	/// <summary>
	/// Tagging is off, so both getter methods return the stored strings unchanged; login is flagged
	/// as required.
	/// </summary>
	class Beatport : StoreConfiguration
	{	
		public override string Key{get{return "Beatport";} set{}} 
		public override string FriendlyName{get{return "Beatport";} set{}} 
		public override bool UseAffiliateTag{get{return false;} set{}} 
		public override string AffiliateTag{get{return "";} set{}} 
		public override string AffiliateId{get{return "";} set{}} 
		protected override string ViewCartURL{get{return "https://www.beatport.com/cart";} set{}} 
		protected override string CartLoginURL{get{return "http://www.beatport.com/cart";} set{}} 
		public override bool CartRequiresLogin{get{return true;} set{}}
	}
	
	/// <summary>
	/// Tagging is on, so both cart URLs go through URLStructure with parameter AssociateTag set to
	/// AffiliateId. The login URL already carries a query string, which URLStructure receives whole
	/// along with the tag.
	/// </summary>
	class AmazonMp3 : StoreConfiguration
	{	
		public override string Key{get{return "AmazonMp3";} set{}} 
		public override string FriendlyName{get{return "Amazon MP3";} set{}} 
		public override bool UseAffiliateTag{get{return true;} set{}} 
		public override string AffiliateTag{get{return "AssociateTag";} set{}} 
		public override string AffiliateId{get{return "YOUR_AMAZON_ASSOCIATE_TAG";} set{}} 
		protected override string ViewCartURL{get{return "https://www.amazon.com/gp/dmusic/purchase/cartReview/";} set{}} 
		protected override string CartLoginURL{get{return "https://www.amazon.com/ap/signin?_encoding=UTF8&openid.assoc_handle=usflex&openid.claimed_id=http%3A%2F%2Fspecs.openid.net%2Fauth%2F2.0%2Fidentifier_select&openid.identity=http%3A%2F%2Fspecs.openid.net%2Fauth%2F2.0%2Fidentifier_select&openid.mode=checkid_setup&openid.ns=http%3A%2F%2Fspecs.openid.net%2Fauth%2F2.0&openid.ns.pape=http%3A%2F%2Fspecs.openid.net%2Fextensions%2Fpape%2F1.0&openid.pape.max_auth_age=0";} set{}} 
		public override bool CartRequiresLogin{get{return true;} set{}}
	}
	
	/// <summary>
	/// Inherits every value except Key and FriendlyName from its parent, so cart URLs, the login
	/// flag and tagging always change together for both stores.
	/// </summary>
	class BeatportStems : Beatport
	{
		public override string Key{get{return "BeatportStems";} set{}}
		public override string FriendlyName{get{return "Beatport Stems";} set{}}
	}
	
	class Bandcamp : StoreConfiguration
	{
		public override string Key{get{return "Bandcamp";} set{}}
		public override string FriendlyName{get{return "Bandcamp";} set{}}
		public override bool UseAffiliateTag{get{return false;} set{}}
		public override string AffiliateTag{get{return "";} set{}}
		public override string AffiliateId{get{return "";} set{}}
		protected override string ViewCartURL{get{return "https://bandcamp.com/cart";} set{}}
		protected override string CartLoginURL{get{return "https://bandcamp.com/login";} set{}}
		public override bool CartRequiresLogin{get{return false;} set{}}
	}
	
	class Boomkat : StoreConfiguration
	{
		public override string Key{get{return "Boomkat";} set{}}
		public override string FriendlyName{get{return "Boomkat";} set{}}
		public override bool UseAffiliateTag{get{return false;} set{}}
		public override string AffiliateTag{get{return "";} set{}}
		public override string AffiliateId{get{return "";} set{}}
		protected override string ViewCartURL{get{return "https://boomkat.com/cart";} set{}}
		protected override string CartLoginURL{get{return "https://boomkat.com/login";} set{}}
		public override bool CartRequiresLogin{get{return false;} set{}}
	}
	
	class Bleep : StoreConfiguration
	{
		public override string Key{get{return "Bleep";} set{}}
		public override string FriendlyName{get{return "Bleep";} set{}}
		public override bool UseAffiliateTag{get{return false;} set{}}
		public override string AffiliateTag{get{return "";} set{}}
		public override string AffiliateId{get{return "";} set{}}
		protected override string ViewCartURL{get{return "https://bleep.com/cart/index";} set{}}
		protected override string CartLoginURL{get{return "https://bleep.com/login/auth";} set{}}
		public override bool CartRequiresLogin{get{return false;} set{}}
	}
	
	/// <summary>
	/// Both cart URLs are empty strings; with tagging off, the two getter methods return empty
	/// strings, not null.
	/// </summary>
	class Soundcloud : StoreConfiguration
	{
		public override string Key{get{return "Soundcloud";} set{}}
		public override string FriendlyName{get{return "Soundcloud";} set{}}
		public override bool UseAffiliateTag{get{return false;} set{}}
		public override string AffiliateTag{get{return "";} set{}}
		public override string AffiliateId{get{return "";} set{}}
		protected override string ViewCartURL{get{return "";} set{}}
		protected override string CartLoginURL{get{return "";} set{}}
		public override bool CartRequiresLogin{get{return false;} set{}}
	}
	
	/// <summary>
	/// Has the same empty cart URLs and flags as the class above; only Key and FriendlyName differ.
	/// </summary>
	class FilterDJ : StoreConfiguration
	{
		public override string Key{get{return "FilterDJ";} set{}}
		public override string FriendlyName{get{return "Filter.dj";} set{}}
		public override bool UseAffiliateTag{get{return false;} set{}}
		public override string AffiliateTag{get{return "";} set{}}
		public override string AffiliateId{get{return "";} set{}}
		protected override string ViewCartURL{get{return "";} set{}}
		protected override string CartLoginURL{get{return "";} set{}}
		public override bool CartRequiresLogin{get{return false;} set{}}
	}
	
	/// <summary>
	/// The only class that overrides DoUrlRewrites, and one with tagging on. Both cart URLs are the
	/// same stored string, so the two getter methods return identical results.
	/// </summary>
	class iTunes : StoreConfiguration
	{	
		public override string Key{get{return "iTunes";} set{}} 
		public override string FriendlyName{get{return "iTunes";} set{}} 
		public override bool UseAffiliateTag{get{return true;} set{}} 
		public override string AffiliateTag{get{return "at";} set{}} 
		public override string AffiliateId{get{return "YOUR_ITUNES_AFFILIATE_TOKEN";} set{}} 
		protected override string ViewCartURL{get{return "https://itunes.apple.com/us";} set{}} 
		protected override string CartLoginURL{get{return "https://itunes.apple.com/us";} set{}} 
		public override bool CartRequiresLogin{get{return true;} set{}}

		internal override string DoUrlRewrites(string url)
		{
			return base.DoUrlRewrites(url.Replace("http://", "itms://").Replace("https://", "itms://"));
		}
	}

	/// <summary>
	/// Key contains spaces, so the factory's case label and the track Source names must use that
	/// exact spaced form.
	/// </summary>
	class WhatPeoplePlay : StoreConfiguration
	{	
		public override string Key{get{return "What People Play";} set{}} 
		public override string FriendlyName{get{return "What People Play";} set{}} 
		public override bool UseAffiliateTag{get{return false;} set{}} 
		public override string AffiliateTag{get{return "";} set{}} 
		public override string AffiliateId{get{return "";} set{}} 
		protected override string ViewCartURL{get{return "https://www.whatpeopleplay.com/profile/cart/";} set{}} 
		protected override string CartLoginURL{get{return "https://www.whatpeopleplay.com/profile/cart/";} set{}} 
		public override bool CartRequiresLogin{get{return false;} set{}}
	}

	/// <summary>
	/// Like the other Stems classes, it replaces only the two naming properties.
	/// </summary>
	class WhatPeoplePlayStems : WhatPeoplePlay
	{
		public override string Key{get{return "WhatPeoplePlayStems";} set{}}
		public override string FriendlyName{get{return "What People Play Stems";} set{}}
	}

	/// <summary>
	/// Key uses a lowercase s, unlike the class name; both the factory case and track Source
	/// matching go by Key, not by the class name.
	/// </summary>
	class TraxSource : StoreConfiguration
	{
		public override string Key{get{return "Traxsource";} set{}}
		public override string FriendlyName{get{return "Traxsource";} set{}}
		public override bool UseAffiliateTag{get{return false;} set{}}
		public override string AffiliateTag{get{return "";} set{}}
		public override string AffiliateId{get{return "";} set{}}
		protected override string ViewCartURL{get{return "http://traxsource.com/cart";} set{}}
		protected override string CartLoginURL{get{return "http://traxsource.com";} set{}}
		public override bool CartRequiresLogin{get{return true;} set{}}
	}
	
	class TraxSourceStems : TraxSource
	{
		public override string Key{get{return "TraxsourceStems";} set{}}
		public override string FriendlyName{get{return "Traxsource Stems";} set{}}
	}

	class TrackItDown : StoreConfiguration
	{
		public override string Key{get{return "TrackItDown";} set{}}
		public override string FriendlyName{get{return "Trackitdown.net";} set{}}
		public override bool UseAffiliateTag{get{return false;} set{}}
		public override string AffiliateTag{get{return "";} set{}}
		public override string AffiliateId{get{return "";} set{}}
		protected override string ViewCartURL{get{return "https://www.trackitdown.net/basket/";} set{}}
		protected override string CartLoginURL{get{return "https://www.trackitdown.net/basket/";} set{}}
		public override bool CartRequiresLogin{get{return false;} set{}}
	}

	/// <summary>
	/// Tagging is on with parameter name i, and login is required.
	/// </summary>
	class Soundeo : StoreConfiguration
	{
		public override string Key{get{return "Soundeo";} set{}}
		public override string FriendlyName{get{return "Soundeo";} set{}}
		public override bool UseAffiliateTag{get{return true;} set{}}
		public override string AffiliateTag{get{return "i";} set{}}
		public override string AffiliateId{get{return "YOUR_SOUNDEO_AFFILIATE_ID";} set{}}
		protected override string ViewCartURL{get{return "http://soundeo.com/account/favorites";} set{}}
		protected override string CartLoginURL{get{return "http://soundeo.com";} set{}}
		public override bool CartRequiresLogin{get{return true;} set{}}
	}
	
	/// <summary>
	/// Tagging is on with parameter ref; its Stems subclass inherits this, so that store's cart
	/// links carry the same AffiliateId.
	/// </summary>
	class JunoDownload : StoreConfiguration
	{	
		public override string Key{get{return "JunoDownload";} set{}} 
		public override string FriendlyName{get{return "Juno Download";} set{}} 
		public override bool UseAffiliateTag{get{return true;} set{}} 
		public override string AffiliateTag{get{return "ref";} set{}} 
		public override string AffiliateId{get{return "YOUR_JUNO_AFFILIATE_REF";} set{}} 
		protected override string ViewCartURL{get{return "http://www.junodownload.com/cart/";} set{}} 
		protected override string CartLoginURL{get{return "http://www.junodownload.com/cart/";} set{}} 
		public override bool CartRequiresLogin{get{return false;} set{}}
	}
	
	class JunoDownloadStems : JunoDownload
	{
		public override string Key{get{return "JunoDownloadStems";} set{}}
		public override string FriendlyName{get{return "Juno Download Stems";} set{}}
	}
	
	class Dubseed : StoreConfiguration
	{
		public override string Key{get{return "Dubseed";} set{}}
		public override string FriendlyName{get{return "Dubseed";} set{}}
		public override bool UseAffiliateTag{get{return false;} set{}}
		public override string AffiliateTag{get{return "";} set{}}
		public override string AffiliateId{get{return "";} set{}}
		protected override string ViewCartURL{get{return "https://www.dubseed.com/cart";} set{}}
		protected override string CartLoginURL{get{return "https://www.dubseed.com/users/sign_in";} set{}}
		public override bool CartRequiresLogin{get{return true;} set{}}
	}
	
	class DJTunes : StoreConfiguration
	{
		public override string Key{get{return "DJTunes";} set{}}
		public override string FriendlyName{get{return "DJTunes.com";} set{}}
		public override bool UseAffiliateTag{get{return false;} set{}}
		public override string AffiliateTag{get{return "";} set{}}
		public override string AffiliateId{get{return "";} set{}}
		protected override string ViewCartURL{get{return "http://www.djtunes.com/cart";} set{}}
		protected override string CartLoginURL{get{return "http://www.djtunes.com/cart";} set{}}
		public override bool CartRequiresLogin{get{return false;} set{}}
	}
}
