/*
 * Keeps, for a group of sites, a map from city names to each site's own city ids, set up from one
 * XML element. Parse reads the element's attributes into a new instance. LoadConfig then fills the
 * map from a cached .dml file if one exists. Failing that, it uses the element's inline text when
 * no select-city url is given. Otherwise it downloads the select-city page, matches link texts
 * against CityManager's known cities, merges in the inline text and writes the result through
 * SaveConfig, so later loads read the file. SetValues and SaveConfig take SyncRoot around the map.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using HouseClient;
using Openlab.Utils.Html;
namespace HouseCommon {
    /// <summary>
    /// Gets a city id from a link url; when GetCityIdHandler is set, it takes the place of the
    /// StartTag/EndTag cut in LoadConfig.
    /// </summary>
    public delegate string DelGetCityId(String url);
    public class CitySiteConfig {
        public string[] SiteNames = null;
        public string SelectCityUrl = null;
        public RefreshType RefreshType;
        public DateTime RefreshTime = DateTime.MinValue;
        private Dictionary<string, String> _dict = new Dictionary<string, string>();
        private object SyncRoot = new object();
        private XmlElement _ele = null;
        private string _encode = null;
        private SimpleHousePostData _getHelper = null;
        private string Tag = null;
        /// <summary>
        /// Each site name is followed by an underscore and then .dml is added, so sites a and b
        /// give a_b_.dml under CityManager's root path; the order of names in the site attribute
        /// changes the file name.
        /// </summary>
        public string ConfigPath {
            get {
                string configName = String.Empty;
                foreach (string s in SiteNames)
                    configName += s + "_";
                configName += ".dml";
                return Path.Combine(CityManager.Instance.RootPath, configName);
            }
        }
        public Dictionary<string, String> CityDic {
            get {
                return _dict;
            }
        }
        public void LoadConfig() {
            if (File.Exists(ConfigPath)) {
                string[] lines = File.ReadAllLines(ConfigPath, Encoding.UTF8);
                LoadConfig(lines);
            } else if (_ele.FirstChild != null && String.IsNullOrEmpty(SelectCityUrl)) {
                LoadConfig(_ele.FirstChild.Value.Split('\r'));
            } else {
                #region
                // The download helper is built on the first download and reused afterwards; it
                // needs _encode, which only Parse sets.
                if (_getHelper == null) {
                    Encoding encode = Encoding.GetEncoding(_encode);
                    HttpClient httpClient = new HttpClient(null, Encoding.GetEncoding(_encode));
                    _getHelper = new SimpleHousePostData(httpClient);
                    _getHelper.HtmEncoding = encode;
                }
                string body = _getHelper.DownloadString(SelectCityUrl);
                // An empty page leaves the map as it was and writes no file.
                if (String.IsNullOrEmpty(body)) {
                    LogManager.Error(Tag + "LoadConfig: body is empty");
                    return;
                }
                HtmlDocument doc = HtmlDocument.Create(body);

                // For each anchor, the known cities are tried in order; once one city's name is in
                // the link text and the href passes the key filter, the break stops trying other
                // cities for that anchor, even if no id came out.
                foreach (HtmlElement el in doc.GetElementsByTagName("a")) {
                    foreach (var city in CityManager.Instance.AllCitys) {
                        if (el.Text.Contains(city.Text)) {
                            string url = el.GetAttributeString("href", String.Empty);
                            // A non-empty key keeps only hrefs that contain it, ignoring case;
                            // with an empty key any non-empty href is used.
                            if (!String.IsNullOrEmpty(url) && (string.IsNullOrEmpty(Key) || url.IndexOf(Key, StringComparison.InvariantCultureIgnoreCase) > -1)) {
                                string channelId = null;
                                if (GetCityIdHandler == null) {
                                    channelId = SubString(url, this._findSetting.StartTag, this._findSetting.EndTag);
                                } else {
                                    channelId = GetCityIdHandler(url);
                                }
                                // The first anchor that yields an id for a city wins; later
                                // anchors for the same city are skipped.
                                if (!String.IsNullOrEmpty(channelId) && !_dict.ContainsKey(city.Text)) {
                                    _dict[city.Text] = channelId;
                                }
                                break;
                            }
                        }
                    }
                }

                // 载入最后的部分
                if (_ele.FirstChild != null) {
                    // The inline pairs, split on semicolons here, are applied after the scraped
                    // ones, so they override them, and a value of -1 removes a scraped city.
                    LoadConfig(_ele.FirstChild.Value.Split(';'));
                }
                SaveConfig();
                #endregion
            }
        }

        private CityFindSetting _findSetting = null;
        private string Key = null;

        public static string DefaultSubstring(String s) {
            return SubString(s, CityFindSetting.Default.StartTag, CityFindSetting.Default.EndTag);
        }

        public static String SubString(string s, string bS, string eS) {
            String url = String.Empty;
            if (!string.IsNullOrEmpty(s)) {
                if (s.IndexOf(bS, StringComparison.InvariantCultureIgnoreCase) > -1) {
                    int startIndex = string.IsNullOrEmpty(bS) ? 0 : s.IndexOf(bS, StringComparison.InvariantCultureIgnoreCase) + bS.Length;
                    int endIndex = string.IsNullOrEmpty(eS) ? s.Length : s.IndexOf(eS, Math.Min(startIndex + 1, s.Length), StringComparison.InvariantCultureIgnoreCase);
                    if (endIndex - startIndex > 0) {
                        url = s.Substring(startIndex, endIndex - startIndex).Trim();
                    }
                }
            }
            return url;
        }

        /// <summary>
        /// Each trimmed line is split at its first "=", so an id may itself hold "="; blank lines
        /// and lines that start with "=" or lack one are skipped. A repeated city overwrites the
        /// earlier id, and an id of -1 removes the city.
        /// </summary>
        private void LoadConfig(string[] lines) {
            foreach (string line in lines) {
                if (!String.IsNullOrEmpty(line.Trim())) {
                    string word = line.Trim();
                    int indexOfEqual = word.IndexOf("=");
                    if (indexOfEqual > 0) {
                        string city = word.Substring(0, indexOfEqual);
                        string channelId = word.Substring(indexOfEqual + 1);
                        if (channelId == "-1") {
                            _dict.Remove(city);
                        } else {
                            _dict[city] = channelId;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 1 when the expType attribute is sell, 2 for any other non-empty value, 0 when it is
        /// absent.
        /// </summary>
        public int ExpType {
            get {
                return _expType;
            }
        }
        private int _expType = 0;

        private int _siteType = 0;
        /// <summary>
        /// Bit mask of house kinds built by Parse from the type attribute.
        /// </summary>
        public int SiteType {
            get {
                return _siteType;
            }
        }

        /// <summary>
        /// The text is built under SyncRoot but written outside it; an empty map logs an error and
        /// leaves any existing file as it is.
        /// </summary>
        public void SaveConfig() {
            StringBuilder allLines = new StringBuilder(256);
            lock (SyncRoot) {
                foreach (var var in _dict) {
                    allLines.AppendLine(var.Key + "=" + var.Value);
                }
            }
            if (allLines.Length > 0) {
                File.WriteAllText(ConfigPath, allLines.ToString(), Encoding.UTF8);
            } else {
                LogManager.Error(Tag + "LoadConfig: body is error");
            }
        }

        /// <summary>
        /// Keeps the caller's dictionary instance itself, so later changes the caller makes to it
        /// show here, then writes it to the file.
        /// </summary>
        public void SetValues(Dictionary<string, String> dicts) {
            lock (SyncRoot)
                _dict = dicts;
            SaveConfig();
        }

        /// <summary>
        /// Returns null for an unknown city; it reads the map without taking SyncRoot.
        /// </summary>
        public string GetCityId(string city) {
            string channelId = null;
            _dict.TryGetValue(city, out channelId);
            return channelId;
        }

        /// <summary>
        /// node must be an XmlElement with a site attribute; the first site name forms the log Tag.
        /// </summary>
        public static CitySiteConfig Parse(XmlNode node) {
            CitySiteConfig config = new CitySiteConfig();
            config._ele = node as XmlElement;
            config.SiteNames = config._ele.GetAttribute("site").Split(new char[] { ',' }); // 为了表示方便还是用单数了
            config.Tag = "CitySiteConfig_" + config.SiteNames[0];
            config.SelectCityUrl = config._ele.GetAttribute("selectCityUrl");
            config.Key = config._ele.GetAttribute("key");
            if (config._ele.GetAttribute("expType").Length > 0) {
                if (config._ele.GetAttribute("expType") == "sell") {
                    config._expType = 1;
                } else {
                    config._expType = 2;
                }
            }
            // A missing or unreadable fresh attribute leaves RefreshTime at DateTime.MinValue,
            // which TryParse writes on failure.
            DateTime.TryParse(config._ele.GetAttribute("fresh"), out config.RefreshTime);
            String encode = config._ele.GetAttribute("encode");
            if (String.IsNullOrEmpty(encode)) {
                encode = "utf-8";
            }
            // RefreshType becomes Bespeak only when both refresh and refreshType are 1; otherwise
            // it keeps the enum's default.
            if (config._ele.GetAttribute("refresh") == "1") {
                config.CanRefresh = true;
                if (config._ele.GetAttribute("refreshType") == "1") {
                    config.RefreshType = RefreshType.Bespeak;
                }
            }
            config._encode = encode;
            // 0=未知 1=普通住宅 2=别墅 4=商铺 8=写字楼 16=厂房 32=库房 64=地皮园区 128=展会
            int siteType = 0;
            // With no type attribute all kinds are selected; otherwise each comma-separated name
            // ORs in its flag, and a name not listed adds House.
            if (String.IsNullOrEmpty(config._ele.GetAttribute("type"))) {
                siteType = (int)HouseDataMainType.All;
            } else if (!String.IsNullOrEmpty(config._ele.GetAttribute("type")) && config._ele.GetAttribute("type") != "all") {
                String[] types = config._ele.GetAttribute("type").Split(new char[] { ',' });
                int hType = 0;
                foreach (string type in types) {
                    if (type == "villa") {
                        hType |= (int)HouseDataMainType.Villa;
                    } else if (type == "office") {
                        hType |= (int)HouseDataMainType.Office;
                    } else if (type == "shop") {
                        hType |= (int)HouseDataMainType.Shop;
                    } else if (type == "factory") {
                        hType |= (int)HouseDataMainType.Factory;
                    } else if (type == "ground") {
                        hType |= (int)HouseDataMainType.Ground;
                    } else if (type == "store") {
                        hType |= (int)HouseDataMainType.Store;
                    } else if (type == "car") {
                        hType |= 32;
                    } else if (type == "want") {
                        hType |= (int)HouseDataMainType.Want;
                    } else {
                        hType |= (int)HouseDataMainType.House;
                    }
                }
                siteType = hType;
            }
            config._siteType = siteType;
            // findSetting is written as start;end, so "://;." gives the same tags as the default.
            if (String.IsNullOrEmpty(config._ele.GetAttribute("findSetting"))) {
                config._findSetting = CityFindSetting.Default;
            } else {
                config._findSetting = CityFindSetting.Parse(config._ele.GetAttribute("findSetting"));
            }
            return config;
        }
        /// <summary>
        /// When set, LoadConfig calls this for each matching href instead of using the find
        /// setting.
        /// </summary>
        public DelGetCityId GetCityIdHandler = null;
        public bool CanRefresh = false;
    }

    /// <summary>
    /// Pair of marker strings that SubString uses to cut a city id out of a link url.
    /// </summary>
    public class CityFindSetting {
        public string StartTag {
            get {
                return _startTag;
            }
        }
        private string _startTag = null;
        public string EndTag {
            get {
                return _endTag;
            }
        }
        private string _endTag = null;

        public CityFindSetting(string startTag, string endTag) {
            _startTag = startTag;
            _endTag = endTag;
        }

        /// <summary>
        /// The text before the first semicolon becomes the start tag and the next part the end tag;
        /// a value with no semicolon throws IndexOutOfRangeException.
        /// </summary>
        public static CityFindSetting Parse(string setting) {
            String[] tag = setting.Split(new char[] { ';' });
            return new CityFindSetting(tag[0], tag[1]);
        }
        public static readonly CityFindSetting Default = new CityFindSetting("://", ".");
    }
}
