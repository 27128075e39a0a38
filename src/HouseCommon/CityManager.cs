/*
 * Loads the city configuration file and answers questions about cities and posting sites. Initial
 * refreshes the XML file in the fktoo data folder from a copy shipped beside the program, runs its
 * copyFiles instructions on the client, and builds the province/city and district managers from
 * its URL elements. It then parses every site element into a CitySiteConfig stored under each of
 * its site names, attaches URL-to-city handlers, and loads the city tree followed by each site's
 * own config. Members that read these managers or site configs need Initial to have run on the
 * single Instance first. Server mode, set when the DefaultConnStr app setting exists, switches the
 * base path to the web root and skips user-specific steps. CityItem is the node of the province,
 * city and district tree, turned to and from Hashtables for storage.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Xml;
using System.IO;
using HouseClient;
using System.Data.SQLite;
using System.Xml.Serialization;
using Openlab.Utils;
using System.Web;
using System.Configuration;

namespace HouseCommon
{
    public class CityManager
    {
        /// <summary>
        /// The citys folder under FktongPath, created by the constructor if missing.
        /// </summary>
        public readonly string RootPath = null;
        /// <summary>
        /// Static but assigned in the constructor, so CurrentPath and the other static paths use
        /// client mode until Instance has first been read.
        /// </summary>
        private static bool isServer = false;
        private CityManager()
        {
            isServer = ConfigurationManager.AppSettings["DefaultConnStr"] != null;
            RootPath = Path.Combine(FktongPath, "citys");
            if (!Directory.Exists(RootPath))
                Directory.CreateDirectory(RootPath);
        }

        private string Tag = "CityManager.";
        private object _syncObj = new object();
        private string _folder = null;
        private string _fileName = "CityConfig.xml";
        private string _filePath = null;
        private Dictionary<string, CitySiteConfig> _configList = null;
        private List<CitySiteConfig> _list = null;
        private ProvinceCityManager provinceCityManager = null;
        private CityAreaManager cityAreaManager = null;
        private XmlDocument _doc = null;
        private CitySiteConfig _mainConfig = null;
        /// <summary>
        /// Set before any loading, so once a call has started, later calls return without loading
        /// again, even if the first one threw.
        /// </summary>
        private bool _isInitial = false;
        private string _queryMobileUrl = null;
        private string _queryPhoneUrl = null;

        public void Initial()
        {
            // The unlocked check skips the lock once loading has started; the second check inside
            // the lock keeps two threads from loading at the same time.
            if (_isInitial)
            {
            }
            else
            {
                lock (_syncObj)
                {
                    if (_isInitial) { return; }
                    _isInitial = true;

                    if (_configList == null)
                    {
                        _configList = new Dictionary<string, CitySiteConfig>();
                        _list = new List<CitySiteConfig>();
                    }
                    else
                    {
                        _configList.Clear();
                        _list.Clear();
                    }

                    _folder = FktongPath;
                    _filePath = Path.Combine(_folder, _fileName);

                    // A newer config shipped beside the program replaces the one in the data
                    // folder and is then deleted, so it is applied once. On the very first run the
                    // data folder has no file, so the shipped file is copied but kept; the next
                    // start replaces the file from it and deletes it.
                    string temp = Path.Combine(CurrentPath, _fileName);

                    ///考虑到配置文件更新问题, 每次打开都重新complete替换一下 2012-4-1
                    if (!File.Exists(_filePath))
                    {
                        if (File.Exists(temp))
                        {
                            File.Copy(temp, _filePath);
                        }
                        else
                        {
                            // With neither file there is no config to read, so initialisation
                            // stops here.
                            throw new Exception("初始化失败，请联系客服人员：13800000000");
                        }
                    }
                    else
                    {
                        if (File.Exists(temp))
                        {
                            File.Delete(_filePath);
                            File.Copy(temp, _filePath);
                            File.Delete(temp);
                        }
                    }

                    _doc = new XmlDocument();
                    _doc.Load(_filePath);
                    _queryMobileUrl = _doc.DocumentElement.GetAttribute("mobileUrl");
                    _queryPhoneUrl = _doc.DocumentElement.GetAttribute("phoneUrl");
                    #region 复制制定文件到指定目录
                    XmlElement copyEle = _doc.DocumentElement.SelectSingleNode("copyFiles") as XmlElement;
                    // File copying only happens in the desktop client, never in server mode.
                    if (copyEle != null && !isServer)
                    {
                        CopyFileManager.Copy(copyEle);
                    }
                    #endregion

                    #region 获取城市列表节点
                    //元素节点
                    XmlElement getCityByProvinceEle = _doc.DocumentElement.SelectSingleNode("getCityUrl") as XmlElement;
                    provinceCityManager = new ProvinceCityManager(getCityByProvinceEle);
                    #endregion

                    #region 获取城市地区列表节点
                    // The getAreaUrl element must exist, because CityAreaManager reads its
                    // attributes and first child in its constructor.
                    XmlElement getCityAreaEle = _doc.DocumentElement.SelectSingleNode("getAreaUrl") as XmlElement;
                    cityAreaManager = new CityAreaManager(getCityAreaEle);
                    #endregion

                    #region 加载站点配置信息
                    // A site element can list several names; each name maps to the same
                    // CitySiteConfig, and a name seen again later overwrites the earlier mapping.
                    XmlNodeList siteConfigs = _doc.DocumentElement.SelectNodes("site");
                    CitySiteConfig config = null;
                    foreach (XmlNode ele in siteConfigs)
                    {
                        config = CitySiteConfig.Parse(ele);
                        _list.Add(config);
                        foreach (string siteKey in config.SiteNames)
                        {
                            _configList[siteKey] = config;
                            ///加载每个站点对应的格式化函数
                            if (siteKey == "ganjiagent")
                            {
                                // This config becomes _mainConfig, which LoadAllCity and
                                // RefreshCityArea use to look up city ids, so the file must
                                // contain a site with this key.
                                _mainConfig = config;
                            }
                            else if (siteKey == "soufun")
                            {
                                config.GetCityIdHandler = SoufunGetCityUrl;
                            }
                            else if (siteKey == "liebiao")
                            {
                                config.GetCityIdHandler = LiebiaoGetCityUrl;
                            }
                            else if (siteKey == "foloda")
                            {
                                config.GetCityIdHandler = FolodaGetCityUrl;
                            }
                            else if (siteKey == "anyhouse")
                            {
                                config.GetCityIdHandler = AnyHouseGetCityUrl;
                            }
                        }
                    }
                    #endregion

                    #region 加载城市列表文件
                    // Must follow the site loop, because it passes _mainConfig to the city loader.
                    LoadAllCity();
                    #endregion

                    #region 加载站点配置文件
                    foreach (CitySiteConfig c in _list)
                    {
                        c.LoadConfig();
                    }
                    #endregion
                }
                // Runs outside the lock and only on the thread that did the loading; threads that
                // found loading already done inside the lock have returned earlier.
                if (!isServer)
                    LogManager.Error("UserMobileNo:" + HouseGlobal.CurrentUser.MobileNO);
            }
        }

        public static bool IsServer
        {
            get
            { return isServer; }
        }

        /// <summary>
        /// Extracts the city part of a listing URL: for www hosts it takes the text between ".com/"
        /// and the next "/", and otherwise uses the config's default rule. Any exception is logged
        /// and yields an empty string.
        /// </summary>
        private string LiebiaoGetCityUrl(string url)
        {
            try
            {
                if (url.Contains("http://www."))
                { //http://sy.liebiao.com/ershoufang/bencandy-10829773.html
                    return CitySiteConfig.SubString(url, ".com/", @"/");
                }
                else return CitySiteConfig.DefaultSubstring(url);
            }
            catch (Exception ex)
            {
                LogManager.Error(Tag + "LiebiaoGetCityUrl:", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Only URLs with an "esf." host are handled, taking the text between the two host markers;
        /// every other URL gives an empty string without trying the default rule.
        /// </summary>
        private string SoufunGetCityUrl(string url)
        {
            try
            {
                //http://esf.jinan.soufun.com/chushou/1_51529096.htm
                if (url.Contains("http://esf."))
                {
                    return CitySiteConfig.SubString(url, "esf.", ".soufun");
                }
                else return string.Empty;
            }
            catch (Exception ex)
            {
                LogManager.Error(Tag + "LiebiaoGetCityUrl:", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// For www hosts the city id follows the "cityId=" query key. Unlike the two handlers
        /// above, exceptions are not caught here and reach the caller.
        /// </summary>
        private string FolodaGetCityUrl(string url)
        {
            if (url.Contains("http://www."))
            { //http://www.foloda.com/portal.php?mod=view&aid=2467443&ctl=zhaofang&cityId=yantaishi
                return CitySiteConfig.SubString(url, "cityId=", string.Empty);
            }
            else
            {
                return CitySiteConfig.DefaultSubstring(url);
            }
        }


        public string QueryMobileUrl
        {
            get { return _queryMobileUrl; }
        }
        public string QueryPhoneUrl
        {
            get { return _queryPhoneUrl; }
        }

        /// <summary>
        /// For www hosts the SubString markers are "fdc" and "."; other hosts use the default rule.
        /// Exceptions reach the caller.
        /// </summary>
        private string AnyHouseGetCityUrl(string url)
        {
            //http://ts.anjuke.com/gongyu/72068722/?from=search
            //or //http://www.fdc.com.tw/201110280572582/?from=menu
            if (url.Contains("http://www."))
            {
                return CitySiteConfig.SubString(url, "fdc", ".");
            }
            else
            {
                return CitySiteConfig.DefaultSubstring(url);
            }
        }

        /// <summary>
        /// In server mode this maps the site root through the current HttpContext, so it must be
        /// read while a request is being served; on the client the path comes from
        /// HouseAreaManager.
        /// </summary>
        public static string CurrentPath
        {
            get
            {
                if (isServer)
                {
                    return HttpContext.Current.Server.MapPath("/");
                }
                else
                    return HouseAreaManager.GetCurrentPath;
            }
        }

        public  static string FktongPath
        {
            get
            {
                return Path.Combine(CurrentPath, "fktoo");
            }
        }

        /// <summary>
        /// The logged-in user's own folder under FktongPath, or FktongPath itself when nobody is
        /// logged in.
        /// </summary>
        public static string UserPath
        {
            get
            {
                if (HouseGlobal.CurrentUser != null)
                {
                    return Path.Combine(FktongPath, HouseGlobal.CurrentUser.UserName);
                }
                else
                    return FktongPath;
            }
        }

        private List<CityItem> _curCityList = null;

        /// <summary>
        /// Fetched from the province/city manager on first read; the same list is returned
        /// afterwards.
        /// </summary>
        public List<CityItem> AllCitys
        {
            get
            {
                if (_curCityList == null)
                {
                    _curCityList = provinceCityManager.GetAllCity();
                }
                return _curCityList;
            }
        }


        /// <summary>
        /// Unknown site names count as not refreshable.
        /// </summary>
        public bool CheckSiteRefresh(string siteName)
        {
            CitySiteConfig config = null;
            _configList.TryGetValue(siteName, out config);
            if (config != null)
            {
                return config.CanRefresh;
            }
            return false;
        }


        public string[] GetAreaList()
        {
            return provinceCityManager.GetAreaList();
        }


        public string[] GetCommonList(string wymc)
        {
            return provinceCityManager.GetSubAreaInfo(wymc);
        }


        /// <summary>
        /// py is null when the site is unknown or when GetCityId finds no id for the city; the
        /// return value tells the caller which case occurred.
        /// </summary>
        public bool CheckSite(string siteName, string city, out string py)
        {
            CitySiteConfig config = null;
            _configList.TryGetValue(siteName, out config);
            py = null;
            if (config != null)
            {
                py = config.GetCityId(city);
            }
            return py != null;
        }


        /// <summary>
        /// SiteType is a bit mask of accepted house types, with 0 meaning all types; every bit of
        /// type must be set in it. ExpType 0 allows both kinds, 1 allows only sales and 2 only
        /// non-sales; any other value rejects everything. Example: SiteType 6 with a type whose
        /// value is 4 gives 6 &amp; 4 = 4, so it is accepted; a type of value 1 gives 0 and is
        /// rejected.
        /// </summary>
        public bool CheckPostType(string siteName, HouseDataMainType type, bool isSell)
        {
            CitySiteConfig config = null;

            _configList.TryGetValue(siteName, out config);
            if (config != null)
            {
                if (((config.SiteType == 0) || ((config.SiteType & (int)type) == (int)type)) &&
                    (((config.ExpType == 0) || (isSell && (config.ExpType == 1))) || (!isSell && (config.ExpType == 2))))
                {
                    return true;
                }

            }
            return false;
        }

        public bool TryGetCitySiteConfig(string siteKey, out CitySiteConfig config)
        {
            config = null;
            return _configList.TryGetValue(siteKey, out config);
        }

        public string GetProvinceByCity(string city)
        {
            return provinceCityManager.GetProvinceByCity(city);
        }
        /// <summary>
        /// Looks up the city by id and returns its parent node, or null when the id is unknown.
        /// </summary>
        public CityItem GetProvinceByCityId(string cityId)
        {
            CityItem province = null;

            CityItem city = provinceCityManager.GetCityItemByCityId(cityId);

            if (city != null)
            {
                province = city.Parent;
            }
            return province;
        }


        /// <summary>
        /// Created on first read. The constructor only sets the mode and creates the citys folder;
        /// the config itself is loaded by Initial.
        /// </summary>
        public static CityManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CityManager();
                }
                return _instance;
            }
        }
        private static CityManager _instance = null;


        public List<CityItem> GetProvinceList()
        {
            return provinceCityManager.GetAllProvinces();
        }

        public List<CityItem> GetProvincesCitys(string province)
        {
            return provinceCityManager.GetProvincesCitys(province);
        }
        /// <summary>
        /// 刷新地区
        /// </summary>
        /// <param name="city">城市</param>
        /// <param name="isMast">是否强制执行</param>
        /// <param name="areaPath">地区list保存的路径</param>
        public void RefreshCityArea(string city, bool isMast, string areaPath)
        {
            string cityId = _mainConfig.GetCityId(city);
            CityItem ht = provinceCityManager.GetCityItem(city);
            if (!string.IsNullOrEmpty(cityId) && (isMast || (ht.ChildList == null || ht.ChildList.Count == 0)))
            {
                List<CityItem> list = cityAreaManager.GetAreaByCityId(cityId, areaPath);
                ht.ChildList = list;
                provinceCityManager.SaveWithLock();
            }
        }
        public CityItem GetCityItem(string city)
        {
            return provinceCityManager.GetCityItem(city);
        }

        /// <summary>
        /// In client mode this also refreshes districts for the logged-in user's city, so
        /// HouseGlobal.CurrentUser must be set before Initial.
        /// </summary>
        private void LoadAllCity()
        {
            provinceCityManager.Load(_mainConfig);
            if (!isServer)
                provinceCityManager.RefreshArea(HouseGlobal.CurrentUser.City);
        }
        /// <summary>
        /// Forces a download for every city and writes each city's street list to citys/&lt;city
        /// name&gt;.dml; this costs one page request per city and one POST per district.
        /// </summary>
        public void RefreshAllCityArea()
        {

            string root = Path.Combine(FktongPath, "citys");
            string city_Path = null;
            foreach (CityItem city in provinceCityManager.GetAllCity())
            {
                city_Path = Path.Combine(root, city.Text + ".dml");
                RefreshCityArea(city.Text, true, city_Path);
            }
        }

        /// <summary>
        /// Runs the spell helper twice: the out value holds the first letters only and the return
        /// value the full spelling, both lower-cased.
        /// </summary>
        public string GetPinYin(string text, out string head)
        {
            head = SpellHelper.MakeSpellCode(text, SpellOptions.FirstLetterOnly).ToLower();
            return SpellHelper.MakeSpellCode(text, SpellOptions.EnableUnicodeLetter).ToLower();
        }

        /// <summary>
        /// Writes _doc back over the data-folder file as indented UTF-8, under the same lock as
        /// Initial; Initial must have loaded _doc first.
        /// </summary>
        public void SaveConfig()
        {
            lock (_syncObj)
            {
                using (XmlTextWriter writer = new XmlTextWriter(_filePath, Encoding.UTF8))
                {
                    writer.Formatting = Formatting.Indented;
                    _doc.Save(writer);
                }
            }
        }
    }

    /// <summary>
    /// Node of the province, city and district tree. Parent links up one level, and ChildList stays
    /// null until children are loaded.
    /// </summary>
    public class CityItem
    {
        #region public 字段
        public string Text;
        public string Pingyin;
        public string PyHead;
        public CityItem Parent;
        public List<CityItem> ChildList;
        #endregion

        #region public 方法
        /// <summary>
        /// Recursive: children become an ArrayList of their own Hashtables. Refresh is only written
        /// after Update has been called, and ChildList only when children exist, so a leaf holds
        /// just the three text keys.
        /// </summary>
        public Hashtable ToHashTable()
        {
            Hashtable ht = new Hashtable();
            ht["Text"] = Text;
            ht["Pingyin"] = Pingyin;
            ht["PyHead"] = PyHead;
            if (_refreshTime > DateTime.MinValue)
                ht["Refresh"] = _refreshTime.ToShortDateString();
            if (ChildList != null)
            {
                ht["ChildList"] = GetChildList(ChildList);
            }
            return ht;
        }

        public void Update()
        {
            _refreshTime = DateTime.Now;
        }
        #endregion
        /// <summary>
        /// DateTime.MinValue means the node was never refreshed.
        /// </summary>
        private DateTime _refreshTime = DateTime.MinValue;


        /// <summary>
        /// True when the node was never refreshed or was last refreshed more than a month ago;
        /// MinValue plus one month is still in the past.
        /// </summary>
        private bool CanRefresh
        {
            get
            {
                if (_refreshTime.AddMonths(1) < DateTime.Now)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Linear search by Text that returns the first match; a null or empty name, or children
        /// never loaded, return null.
        /// </summary>
        public CityItem GetChild(string childText)
        {
            CityItem temp = null;
            if (!String.IsNullOrEmpty(childText) && ChildList != null)
                foreach (CityItem child in ChildList)
                {
                    if (child.Text == childText)
                    {
                        temp = child;
                        break;
                    }
                }
            return temp;
        }


        #region 静态方法
        /// <summary>
        /// Inverse of ToHashTable. Text, Pingyin and PyHead must be present, since ToString is
        /// called on each; children are built recursively with the new item as their parent.
        /// </summary>
        public static CityItem Crate(Hashtable ht, CityItem parent)
        {
            CityItem item = new CityItem()
            {
                Text = ht["Text"].ToString(),
                Pingyin = ht["Pingyin"].ToString(),
                PyHead = ht["PyHead"].ToString(),
                Parent = parent
            };
            if (ht["Refresh"] != null)
            {
                item._refreshTime = DateTime.Parse(ht["Refresh"].ToString());
            }
            if (ht["ChildList"] != null)
            {
                item.ChildList = CityItem.GetCityList(ht["ChildList"] as ArrayList, item);
            }
            return item;
        }

        /// <summary>
        /// Every entry must be a Hashtable in the form that ToHashTable writes.
        /// </summary>
        public static List<CityItem> GetCityList(ArrayList list, CityItem parent)
        {
            List<CityItem> temp = new List<CityItem>();
            CityItem item;
            foreach (object city in list)
            {
                item = Crate(city as Hashtable, parent);
                temp.Add(item);
            }
            return temp;
        }

        /// <summary>
        /// A null list gives an empty ArrayList.
        /// </summary>
        public static ArrayList GetChildList(List<CityItem> list)
        {
            ArrayList ht = new ArrayList();
            if (list != null)
                foreach (CityItem child in list)
                {
                    ht.Add(child.ToHashTable());
                }
            return ht;
        }
        #endregion
    }
}
