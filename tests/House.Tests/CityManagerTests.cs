/*
 * Checks CityManager's city data against the site at CitySiteFixture.Site: the downloaded and
 * cached province list, each site's city ids, district and street refreshes, and
 * SimpleHousePostData's page fetching. Every test in the xUnit collection "City" runs one at a
 * time, because they share the CityManager.Instance singleton and the files under
 * CityManager.FktongPath. ConfigElement rereads CityConfig.xml on each call, so a test sees
 * whatever CityManager last saved there. The expected data (three provinces, five cities, 广州's
 * districts 天河 and 越秀) is what that site serves.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using HouseClient;
using HouseCommon;
using Xunit;

namespace House.Tests
{
    [Collection("City")]
    public class CityManagerTests
    {
        /// <summary>
        /// Every test uses this one instance, so state such as refreshed districts carries over
        /// from earlier tests.
        /// </summary>
        private static CityManager City
        {
            get { return CityManager.Instance; }
        }

        /// <summary>
        /// For example, Citys("济南.dml") gives the path FktongPath/citys/济南.dml.
        /// </summary>
        private static string Citys(string name)
        {
            return Path.Combine(CityManager.FktongPath, "citys", name);
        }

        /// <summary>
        /// Edits to the returned element are never written back, because each call loads its own
        /// document. The result is null when nothing matches the xpath.
        /// </summary>
        private static XmlElement ConfigElement(string xpath)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(CityManager.FktongPath, "CityConfig.xml"));
            return (XmlElement)doc.DocumentElement.SelectSingleNode(xpath);
        }

        [Fact]
        public void InitialDownloadsCachesAndCopies()
        {
            // allcitys.dml caches the province list as JSON, so it decodes to an ArrayList with
            // one entry per province.
            ArrayList provinces = (ArrayList)JSON.JsonDecode(File.ReadAllText(Citys("allcitys.dml"), Encoding.UTF8));
            Assert.Equal(3, provinces.Count);
            // A site's cached ids are lines of the form name=id, the same format that
            // SiteConfigCutsIdsAndSavesValues writes and reads.
            Assert.Contains("广州=gz", File.ReadAllLines(Citys("ganjiagent_ganji_.dml")));
            Assert.Contains("济南=jn", File.ReadAllLines(Citys("58_wuba_.dml")));
            // The downloaded script's address and the date are saved back into the config.
            Assert.Equal(CitySiteFixture.Site + "js/list.cmb.__a.js", ConfigElement("getCityUrl").GetAttribute("getUrl"));
            // DateTime.Parse of a plain date gives midnight. So this only equals Today if fresh
            // holds today's date with no time part.
            Assert.Equal(System.DateTime.Today, System.DateTime.Parse(ConfigElement("getCityUrl").GetAttribute("fresh")));

            // The order of GetAreaList isn't relied on, hence the sort. Street lists and ChildList
            // are compared in their own order.
            Assert.Equal(new[] { "天河", "越秀" }, City.GetAreaList().OrderBy(a => a).ToArray());
            Assert.Equal(new[] { "珠江新城", "石牌" }, City.GetCommonList("天河"));
            Assert.Equal(new[] { "天河", "越秀" }, City.GetCityItem("广州").ChildList.Select(c => c.Text).ToArray());

            // These checks follow Initial's file steps under CurrentPath: copyme.txt stays and is
            // copied into copydest, cutme.txt moves into cutdest, and delme.txt is gone.
            string current = CityManager.CurrentPath;
            Assert.True(File.Exists(Path.Combine(current, "copyme.txt")));
            Assert.True(File.Exists(Path.Combine(current, "copydest", "copyme.txt")));
            Assert.False(File.Exists(Path.Combine(current, "cutme.txt")));
            Assert.True(File.Exists(Path.Combine(current, "cutdest", "cutme.txt")));
            Assert.False(File.Exists(Path.Combine(current, "delme.txt")));
        }

        [Fact]
        public void LoadReadsTheCachedListInsteadOfDownloading()
        {
            // A lost list is downloaded again, though the config still holds its address.
            CitySiteConfig main = CitySiteConfig.Parse(ConfigElement("site[@site='ganjiagent,ganji']"));
            // With the cache deleted, Load has to fetch the list again through the getCityUrl
            // element.
            File.Delete(Citys("allcitys.dml"));
            new ProvinceCityManager(ConfigElement("getCityUrl")).Load(main);
            Assert.Equal(3, ((ArrayList)JSON.JsonDecode(File.ReadAllText(Citys("allcitys.dml"), Encoding.UTF8))).Count);

            // The element's first child holds the address. Pointing it at a page that doesn't
            // exist shows that Load still ends with the five cities from the cache it just
            // rewrote.
            XmlElement ele = ConfigElement("getCityUrl");
            ele.FirstChild.Value = CitySiteFixture.Site + "missing.html";
            ProvinceCityManager manager = new ProvinceCityManager(ele);
            manager.Load(main);
            Assert.Equal(5, manager.GetAllCity().Count);
            // main is the ganjiagent,ganji site. Load also leaves its city ids readable.
            Assert.Equal("gz", main.GetCityId("广州"));
        }

        [Fact]
        public void LooksUpProvincesAndCities()
        {
            // Provinces keep the order in which they are served. Names that aren't in the data,
            // such as 江苏 and 南京, give null rather than an exception.
            Assert.Equal(new[] { "北京", "广东", "山东" }, City.GetProvinceList().Select(p => p.Text).ToArray());
            Assert.Equal(new[] { "广州", "佛山" }, City.GetProvincesCitys("广东").Select(c => c.Text).ToArray());
            Assert.Null(City.GetProvincesCitys("江苏"));
            Assert.Equal("山东", City.GetProvinceByCity("烟台"));
            Assert.Null(City.GetProvinceByCity("南京"));
            CityItem guangzhou = City.GetCityItem("广州");
            // Pingyin is the lower-case full spelling and PyHead the lower-case initials.
            // GetPinYin gives the same pair for any text, for example zhongguancun and zgc.
            Assert.Equal("guangzhou", guangzhou.Pingyin);
            Assert.Equal("gz", guangzhou.PyHead);
            Assert.Equal("广东", City.GetProvinceByCityId("guangzhou").Text);
            Assert.Null(City.GetProvinceByCityId("nanjing"));
            Assert.Equal(5, City.AllCitys.Count);
            string head;
            Assert.Equal("zhongguancun", City.GetPinYin("中关村", out head));
            Assert.Equal("zgc", head);

            // ToHashTable followed by Crate copies an item with its districts. With a null parent,
            // each copied child's Parent is the new item.
            CityItem copy = CityItem.Crate(guangzhou.ToHashTable(), null);
            Assert.Equal("天河", copy.GetChild("天河").Text);
            Assert.Same(copy, copy.GetChild("天河").Parent);
            Assert.Null(copy.GetChild("南山"));
            // This is null even though 石牌 is one of 天河's streets in GetCommonList.
            Assert.Null(copy.GetChild("天河").GetChild("石牌"));
            CityItem refreshed = new CityItem { Text = "天河", Pingyin = "tianhe", PyHead = "th" };
            // Update sets Refresh on the item, and that value has to survive the Hashtable round
            // trip unchanged.
            refreshed.Update();
            Assert.Equal(refreshed.ToHashTable()["Refresh"], CityItem.Crate(refreshed.ToHashTable(), null).ToHashTable()["Refresh"]);
        }

        [Fact]
        public void ChecksSitesPostTypesAndRefresh()
        {
            string id;
            // Each site's id is whatever its link format yields: the short name gz or bj for most
            // sites, but the number 1002 for fang.
            Assert.True(City.CheckSite("liebiao", "广州", out id));
            Assert.Equal("gz", id);
            Assert.True(City.CheckSite("soufun", "广州", out id));
            Assert.Equal("gz", id);
            Assert.True(City.CheckSite("foloda", "济南", out id));
            Assert.Equal("jn", id);
            Assert.True(City.CheckSite("anyhouse", "北京", out id));
            Assert.Equal("bj", id);
            // HouseAreaManager also offers CheckSite, with the id as an out value or, below, as a
            // bool only.
            Assert.True(HouseAreaManager.CheckSite("58", "济南", out id));
            Assert.Equal("jn", id);
            Assert.True(City.CheckSite("baixing", "北京", out id));
            Assert.Equal("bj", id);
            Assert.True(City.CheckSite("fang", "广州", out id));
            Assert.Equal("1002", id);
            Assert.True(City.CheckSite("ganji", "烟台", out id));
            Assert.Equal("yt", id);
            // The element text of a select-page site overrides ids and removes those set to -1.
            Assert.True(City.CheckSite("foloda", "烟台", out id));
            Assert.Equal("yantaishi", id);
            // 佛山 has no id on foloda or fang, and a site name that isn't configured is also false.
            Assert.False(City.CheckSite("foloda", "佛山", out id));
            Assert.False(City.CheckSite("fang", "佛山", out id));
            Assert.False(HouseAreaManager.CheckSite("nosuch", "广州"));

            // The bool picks a separate set of allowed types. For soufun, Villa passes under true,
            // but Shop under true and House under false do not.
            Assert.True(City.CheckPostType("soufun", HouseDataMainType.Villa, true));
            Assert.False(City.CheckPostType("soufun", HouseDataMainType.Shop, true));
            Assert.False(City.CheckPostType("soufun", HouseDataMainType.House, false));
            Assert.True(City.CheckPostType("liebiao", HouseDataMainType.Factory, false));
            Assert.False(City.CheckPostType("liebiao", HouseDataMainType.Factory, true));
            // Combined flags are judged as a whole: for anyhouse, Shop|Office passes but
            // Shop|House does not.
            Assert.True(City.CheckPostType("anyhouse", HouseDataMainType.Shop | HouseDataMainType.Office, true));
            Assert.False(City.CheckPostType("anyhouse", HouseDataMainType.Shop | HouseDataMainType.House, true));
            // An unknown site gives false here and in CheckSiteRefresh rather than an exception.
            Assert.False(City.CheckPostType("nosuch", HouseDataMainType.House, true));

            Assert.True(City.CheckSiteRefresh("soufun"));
            Assert.False(City.CheckSiteRefresh("anyhouse"));
            Assert.False(City.CheckSiteRefresh("nosuch"));
            CitySiteConfig soufun;
            Assert.True(City.TryGetCitySiteConfig("soufun", out soufun));
            Assert.Equal(RefreshType.Bespeak, soufun.RefreshType);
            // Both addresses keep {0} as the place where the number goes, for string.Format.
            Assert.Equal(CitySiteFixture.Site + "mobile?no={0}", City.QueryMobileUrl);
            Assert.Equal(CitySiteFixture.Site + "phone?no={0}", City.QueryPhoneUrl);
        }

        [Fact]
        public void SiteConfigCutsIdsAndSavesValues()
        {
            Assert.Equal("sy", CitySiteConfig.DefaultSubstring("http://sy.liebiao.com/ershoufang/"));
            Assert.Equal("yantaishi", CitySiteConfig.SubString("http://www.foloda.com/portal.php?cityId=yantaishi", "cityId=", string.Empty));
            Assert.Equal(string.Empty, CitySiteConfig.SubString("http://www.foloda.com/portal.php", "cityId=", string.Empty));

            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<site site=\"savetest\" />");
            // This element has no text, so the site starts with no ids. SetValues writes name=id
            // lines to ConfigPath, and a fresh parse only sees them after LoadConfig.
            CitySiteConfig config = CitySiteConfig.Parse(doc.DocumentElement);
            config.SetValues(new Dictionary<string, string> { { "北京", "b1" }, { "济南", "j1" } });
            Assert.Equal(new[] { "北京=b1", "济南=j1" }, File.ReadAllLines(config.ConfigPath));
            CitySiteConfig reread = CitySiteConfig.Parse(doc.DocumentElement);
            reread.LoadConfig();
            Assert.Equal("j1", reread.GetCityId("济南"));
            // The file is deleted so that the savetest site leaves nothing behind for other tests.
            File.Delete(config.ConfigPath);
        }

        [Fact]
        public void RefreshesDistrictsAndStreets()
        {
            string path = Citys("济南.dml");
            // With isMast true, 济南's districts and streets are downloaded and written as lines of
            // the form "district|street,". They also replace the city's ChildList.
            City.RefreshCityArea("济南", true, path);
            Assert.Equal(new[] { "历下|泉城路,", "市中|经四路," }, File.ReadAllLines(path, Encoding.UTF8));
            Assert.Equal(new[] { "历下", "市中" }, City.GetCityItem("济南").ChildList.Select(c => c.Text).ToArray());

            // Without isMast, a city that has districts is not downloaded again.
            string other = Citys("other.dml");
            City.RefreshCityArea("济南", false, other);
            // other.dml is never written, because 济南 already has districts from the call above.
            Assert.False(File.Exists(other));

            // Refreshing all cities downloads 济南 again although it has districts.
            File.WriteAllText(path, "stale");
            City.RefreshAllCityArea();
            Assert.Equal(new[] { "历下|泉城路,", "市中|经四路," }, File.ReadAllLines(path, Encoding.UTF8));
            // 烟台, never refreshed before, is covered too.
            Assert.Equal(new[] { "福山|清洋,", "莱山|黄海路," }, File.ReadAllLines(Citys("烟台.dml"), Encoding.UTF8));
        }

        [Fact]
        public void DownloadsPagesAndFailsOnMissingOnes()
        {
            // EchoSite answers with six fields joined by "|": the path, referer, User-Agent,
            // X-Test, cookie and Accept-Encoding. It is disposed when the test ends.
            using (EchoSite site = new EchoSite())
            {
                // Null cookies gives the client a container of its own. IsGip is on by default,
                // which is where "gzip, deflate" in the last field comes from.
                SimpleHousePostData getter = new SimpleHousePostData(new HttpClient(null, Encoding.UTF8));
                string body = getter.DownloadString(EchoSite.Site + "login");
                Assert.Equal("/login|||||gzip, deflate", body);
                // CurHtml holds the very string that was returned, not a copy.
                Assert.Same(body, getter.CurHtml);

                // The next call sends the last page as its referer, the extra headers, the user
                // agent and the cookie that the last page set, and follows the redirect.
                string msg;
                Dictionary<string, string> heads = new Dictionary<string, string> { { "User-Agent", "HouseTest" }, { "X-Test", "1" } };
                Assert.True(getter.DownloadString(EchoSite.Site + "moved", getter.Url, heads, out body, out msg));
                Assert.Equal("/echo|" + EchoSite.Site + "login|HouseTest|1|sid=42|gzip, deflate", body);
                // Url is the address after the redirect, /echo, not the /moved address that was
                // asked for.
                Assert.Equal(EchoSite.Site + "echo", getter.Url);

                // A missing page gives false, with the status in msg, instead of an exception.
                Assert.False(getter.DownloadString(EchoSite.Site + "missing", null, null, out body, out msg));
                Assert.Contains("404", msg);
                // The site is expected to have counted four requests for the missing page from the
                // single failing call above.
                Assert.Equal(4, site.MissingRequests);
            }
        }
    }
}
