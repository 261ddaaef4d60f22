/*
 * Checks three data rules of the shared model classes: how a track merges prices by format, how
 * nested serializable dictionaries come back from XML, and how a store configuration rewrites an
 * affiliate tag in a URL.
 */
using System.Collections.Generic;
using APICommon.Common;
using APICommon.StoreConfigurations;
using Xunit;

namespace Tests.APICommon
{
    public class DataRulesTests
    {
        [Fact]
        public void APriceWithoutFormatIsClaimedAndEachFormatKeepsItsOwnPrice()
        {
            var track = new DLL_Track("T", "A", null, "L", new string[0], System.DateTime.Today, null, null);
            // The first price has no format, and the formatted prices that follow are expected to
            // claim it. The second MP3 price replaces the first, so two entries remain: MP3 at
            // 1.29 and WAV at 2.49.
            track.AddPrice("Beatport", "GBP", 1.0);
            track.AddPrice("Beatport", new PriceData(1.49, "£", "GBP", "MP3", "c1"));
            track.AddPrice("Beatport", new PriceData(2.49, "£", "GBP", "WAV", "c1"));
            track.AddPrice("Beatport", new PriceData(1.29, "£", "GBP", "MP3", "c1"));

            Assert.Equal(2, track.Prices.Count);
            Assert.Equal(1.29, track.Prices.Find(p => p.Format == "MP3").Price);
            Assert.Equal(2.49, track.Prices.Find(p => p.Format == "WAV").Price);
        }

        [Fact]
        public void NestedSettingsDictionariesSurviveXml()
        {
            // The third key holds a character outside the Basic Multilingual Plane, which UTF-16
            // stores as a surrogate pair, so the round trip also checks that XML writing and
            // reading keeps it intact.
            var settings = new SerializableDictionary<string, SerializableDictionary<string, bool>>
            {
                { "Beatport", new SerializableDictionary<string, bool> { { "house", true }, { "techno", false }, { "Ada \U0001F3A7", true } } }
            };

            var read = SerializerHelper.DeserializeFromXml<SerializableDictionary<string, SerializableDictionary<string, bool>>>(SerializerHelper.SerializeToXml(settings));

            Assert.True(read["Beatport"]["house"]);
            Assert.False(read["Beatport"]["techno"]);
            Assert.True(read["Beatport"]["Ada \U0001F3A7"]);
        }

        [Fact]
        public void AffiliateTagReplacesTheParameterAndKeepsTheRest()
        {
            var amazon = StoreConfigurationFactory.GetStoreConfiguration("AmazonMp3");

            // The URL carries an old tag and one more parameter. The result must keep the base and
            // x=1 while the tag takes the configured AffiliateId.
            string tagged = amazon.AddAffiliateTag("https://www.amazon.example/dp/1?AssociateTag=old&x=1");

            Assert.StartsWith("https://www.amazon.example/dp/1?", tagged);
            Assert.Contains("x=1", tagged);
            Assert.DoesNotContain("AssociateTag=old", tagged);
            Assert.Contains("AssociateTag=" + amazon.AffiliateId, tagged);
        }
    }
}
