/*
 * Keeps a province-to-city tree, loaded from a JSON file or scraped from a web page, plus the
 * sub-areas of one chosen city. The XmlElement passed in supplies its settings: fresh for the last
 * refresh, encode for the HTTP text encoding, getUrl, getCommonUrl, and the first child's value as
 * the start page. Load reads the JSON file when it exists and otherwise runs Refresh, which
 * rebuilds _cityList and calls Save. Save writes the file, records the URL and date on the
 * element, and asks CityManager to persist the config.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using HouseClient;
using System.Text;

namespace HouseCommon
{
    /// <summary>
    /// 省市管理类
    /// </summary>
    public class ProvinceCityManager
    {
        /// <summary>
        /// Configuration element read in the constructor and written back by Save.
        /// </summary>
        private XmlElement _ele;
        private List<CityItem> _cityList = null;
        private object SyncObject = new object();
        /// <summary>
        /// File name of the JSON city list, joined to CityManager's RootPath in the constructor.
        /// </summary>
        private string _fileName = "allcitys.dml";
        private SimpleHousePostData _getHelper = null;

        private string Tag = "ProvinceCityManager.";
        /// <summary>
        /// 本地省市数据文件的完整路径
        /// </summary>
        private string _fullPath = null;

        /// <summary>
        /// 从上回下载的地址后面获取最新省份和城市的地址
        /// </summary>
        private string _getUrl = null;

        private string _getCommonUrl = null;

        /// <summary>
        /// Name-to-city cache filled on the first GetCityItem call; when two cities share a name,
        /// the last one is kept.
        /// </summary>
        private Dictionary<string, CityItem> _cityDict = null;

        public ProvinceCityManager(XmlElement ele)
        {
            _cityList = new List<CityItem>();
            _cityDict = new Dictionary<string, CityItem>();
            _ele = ele;
            // A missing or unparsable fresh attribute leaves _refreshTime at DateTime.MinValue, so
            // CanRefresh reports true.
            DateTime.TryParse(ele.GetAttribute("fresh"), out _refreshTime);
            string encoding = ele.GetAttribute("encode");
            // Downloaded text is decoded with the encoding named by the encode attribute, or utf-8
            // when that attribute is empty.
            if (string.IsNullOrEmpty(encoding))
            {
                encoding = "utf-8";
            }
            HttpClient vclient = new HttpClient(null, Encoding.GetEncoding(encoding));
            _getHelper = new HouseClient.SimpleHousePostData(vclient);
            _fullPath = Path.Combine(CityManager.Instance.RootPath, _fileName);

            _getUrl = ele.GetAttribute("getUrl");
            _getCommonUrl = ele.GetAttribute("getCommonUrl");
        }

        private DateTime _refreshTime;

        /// <summary>
        /// 是否可以从网站上重新下载地区数据
        /// </summary>
        private bool CanRefresh
        {
            get
            {
                // True once a month has passed since the last refresh: a refresh 40 days ago
                // allows a new one, but one 20 days ago does not.
                if (_refreshTime.AddMonths(1) < DateTime.Now)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Sub-areas of the city last passed to RefreshArea, keyed by area name; empty until that
        /// method runs.
        /// </summary>
        Dictionary<string, string[]> _dictSubArea = new Dictionary<string, string[]>();

        public string[] GetSubAreaInfo(string area)
        {
            string[] vArea = null;
            // Returns null for an unknown area, or before RefreshArea has run.
            _dictSubArea.TryGetValue(area, out vArea);
            return vArea;
        }

        public string[] GetAreaList()
        {
            List<string> vList = new List<string>(_dictSubArea.Keys);
            return vList.ToArray();
        }

        public void RefreshArea(string city)
        {
            CityItem vItem = GetCityItem(city);
            if (vItem != null)
            {
                // Clearing first means the dictionary only ever holds one city's areas.
                _dictSubArea.Clear();
                // Area data is cached per city as a file named after the city with a .dml
                // extension, in a citys folder under CityManager.FktongPath.
                string fileName = Path.Combine(Path.Combine(CityManager.FktongPath , "citys"), city + ".dml");

                // When the city has no cached child list, CityManager is asked to refresh its
                // areas first; otherwise only a note is logged.
                if (vItem.ChildList == null || vItem.ChildList.Count == 0)
                {
                    CityManager.Instance.RefreshCityArea(city, true, string.Empty);
                }
                else
                {
                    LogManager.Error(Tag + "RefreshArea:" + city + " is from cache");
                }

                if (!System.IO.File.Exists(fileName))
                {
                    _getHelper.BrowseModel = _getHelper.BrowseModel.Clone();
                    // getCommonUrl is a format string with the city name at {0}. An empty download
                    // hands the file path to CityManager.RefreshCityArea instead of writing the
                    // file here.
                    string content = _getHelper.DownloadString(string.Format(_getCommonUrl, city));
                    if (string.IsNullOrEmpty(content))
                    {
                        CityManager.Instance.RefreshCityArea(city, true, fileName);
                    }
                    else
                    {
                        File.WriteAllText(fileName, content, Encoding.UTF8);
                    }
                }

                // The file must exist by now, because File.ReadAllLines throws if neither branch
                // above produced it.
                string[] strLines = File.ReadAllLines(fileName,Encoding.UTF8);

                foreach (string line in strLines)
                {
                    // Each line has the form area|sub1,sub2, so East|A,B, maps East to A and B. A
                    // line without | is skipped, empty entries are dropped, and the area name is
                    // trimmed.
                    string[] strSubArray = line.Split('|');
                    if (strSubArray.Length > 1)
                    {
                        string[] strSubArea = strSubArray[1].Split(',');
                        List<string> list = new List<string>(strSubArea.Length);
                        foreach (string s in strSubArea)
                        {
                            if (!string.IsNullOrEmpty(s))
                            {
                                list.Add(s);
                            }
                        }

                        // A repeated area name keeps the later line's list.
                        _dictSubArea[strSubArray[0].Trim()] = list.ToArray();
                    }
                }

            }
            else
            {
                LogManager.Error(Tag + "RefreshArea:" + city + " is not found");
            }
        }

        public List<CityItem> GetAllCity()
        {
            List<CityItem> vList = new List<CityItem>(500);
            lock (SyncObject)
            {
                foreach (CityItem item in this._cityList)
                {
                    // GetRange copies each province's children, so the returned flat list can be
                    // changed without touching the tree.
                    vList.AddRange(item.ChildList.GetRange(0, item.ChildList.Count));
                }
            }

            return vList;
        }

        /// <summary>
        /// 返回所有省份列表
        /// </summary>
        /// <returns></returns>
        public List<CityItem> GetAllProvinces()
        {
            lock (SyncObject)
            {
                // Returns the live list, not a copy. The lock covers only fetching the reference,
                // so callers share the list with Refresh and Save.
                return _cityList;
            }
        }

        public List<CityItem> GetProvincesCitys(string province)
        {
            foreach (CityItem vItem in this._cityList)
            {
                // Exact, case-sensitive match on the province name. The live child list is
                // returned, or null when no province matches.
                if (vItem.Text == province)
                {
                    return vItem.ChildList;
                }
            }
            return null;
        }

        public CityItem GetCityItem(string city)
        {
            // The cache is built on a call that finds it empty; once filled, calls read it without
            // the lock.
            if (_cityDict.Count == 0)
            {
                lock (SyncObject)
                {
                    foreach (CityItem vPro in this._cityList)
                    {
                        foreach (CityItem vItem in vPro.ChildList)
                        {
                            _cityDict[vItem.Text] = vItem;
                        }
                    }
                }
            }
            CityItem cityItem = null;

            _cityDict.TryGetValue(city, out cityItem);
            return cityItem;
        }

        public CityItem GetCityItemByCityId(string cityId)
        {
            CityItem item = null;
            foreach (CityItem vPro in this._cityList)
            {
                foreach (CityItem vItem in vPro.ChildList)
                {
                    // cityId is compared with each city's Pingyin value, and null is returned when
                    // no city matches.
                    if (vItem.Pingyin == cityId)
                    {
                        item = vItem;
                        break;
                    }
                }
            }
            return item;
        }

        public string GetProvinceByCity(string city)
        {
            CityItem citem = GetCityItem(city);
            if (citem != null)
            {
                // Returns the name of the parent province, or null for an unknown city.
                return citem.Parent.Text;
            }
            return null;
        }

        public void SaveWithLock()
        {
            // Save itself takes no lock, and Refresh calls it directly while rebuilding.
            lock (SyncObject)
            {
                Save();
            }
        }

        private void Save()
        {
            // The tree is turned into plain lists for the JSON encoder and written as UTF-8.
            ArrayList vList = CityItem.GetChildList(this._cityList);
            string strJson = JSON.JsonEncode(vList);
            File.WriteAllText(_fullPath, strJson, Encoding.UTF8);

            this._ele.SetAttribute("getUrl", _getUrl);
            _refreshTime = DateTime.Now;
            // The date is written with ToShortDateString and read back with DateTime.TryParse,
            // both in the current culture.
            this._ele.SetAttribute("fresh", _refreshTime.ToShortDateString());
            CityManager.Instance.SaveConfig();
        }

        public void Load(CitySiteConfig mainConfig)
        {
            if (File.Exists(_fullPath))
            {
                string strContent = File.ReadAllText(_fullPath, Encoding.UTF8);
                ArrayList vList = JSON.JsonDecode(strContent) as ArrayList;
                _cityList = CityItem.GetCityList(vList, null);
                // LoadConfig runs only when the file was read; on the download path, SetValues
                // supplies mainConfig's values instead.
                mainConfig.LoadConfig();
            }
            else
            {
                Refresh(mainConfig);
            }
        }

        private void Refresh(CitySiteConfig mainConfig)
        {
            if (CanRefresh || !File.Exists(_fullPath)) //自动从网络上更新
            {
                // The start page URL is the text of the element's first child node.
                string body = this._getHelper.DownloadString(_ele.FirstChild.Value);
                if (!string.IsNullOrEmpty(body))
                {
                    // The marker is matched case-insensitively. The URL taken is the single-quoted
                    // string that contains the marker: the nearest quote before the marker starts
                    // it, and the next quote after it ends it.
                    int index = body.IndexOf("list.cmb.__", StringComparison.InvariantCultureIgnoreCase);
                    //有些在_后面标注了a等字母
                    if (index > -1)
                    {
                        index = body.LastIndexOf('\'', index);
                        index++;
                        int end = body.IndexOf('\'', index);
                        string newUrl = body.Substring(index, end - index);
                        // When the URL equals the stored one and the local file is there, nothing
                        // is downloaded and the list is kept.
                        if (this._getUrl != newUrl || !File.Exists(_fullPath))
                        {
                            _getUrl = newUrl;
                            body = this._getHelper.DownloadString(newUrl);
                            if (!string.IsNullOrEmpty(body))
                            {
                                string strStart = "provData=";
                                string strEnd = "};";
                                index = body.IndexOf(strStart);
                                if (index > -1)
                                {
                                    index = index + strStart.Length;
                                    end = body.IndexOf(strEnd, index);
                                    // The slice runs from just after provData= up to and including
                                    // the closing brace of the first }; so the decoded text is one
                                    // object.
                                    string provContent = body.Substring(index, end - index + 1);
                                    if (!string.IsNullOrEmpty(provContent))
                                    {
                                        // The script's unquoted keys date, city and name are
                                        // quoted so the JSON decoder accepts them.
                                        provContent = provContent.Replace("date:", "\"date\":").Replace("city:", "\"city\":").Replace("name:", "\"name\":");
                                        Hashtable table = JSON.JsonDecode(provContent) as Hashtable;
                                        if (table != null)
                                        {
                                            List<object> dataList = new List<object>();
                                            // Provinces sit under the keys 0 to 39 and are added
                                            // in numeric order; keys outside that range are not
                                            // read.
                                            for (int i = 0; i < 40; i++)
                                            {
                                                if (table.Contains(i.ToString()))
                                                {
                                                    dataList.Add(table[i.ToString()]);
                                                }
                                            }
                                            // The old tree is cleared only after the download has
                                            // parsed into a table. Each failure branch below logs
                                            // and leaves _cityList and the file untouched.
                                            this._cityList.Clear();
                                            Dictionary<string, string> dict = new Dictionary<string, string>();
                                            foreach (object obj in dataList)
                                            {
                                                Hashtable pro = obj as Hashtable;
                                                if (pro != null)
                                                {
                                                    string pName = pro["name"].ToString();
                                                    string p1;
                                                    CityItem pItem = new CityItem()
                                                    {
                                                        ChildList = new List<CityItem>(),
                                                        Parent = null,
                                                        Pingyin = CityManager.Instance.GetPinYin(pName, out p1),
                                                        PyHead = p1,
                                                        Text = pName
                                                    };
                                                    this._cityList.Add(pItem);
                                                    ArrayList citys = pro["city"] as ArrayList;
                                                    foreach (object city in citys)
                                                    {
                                                        ArrayList cList = city as ArrayList;
                                                        // Each city entry is an array whose index 1 holds
                                                        // the name and index 2 the value passed to
                                                        // mainConfig under that name.
                                                        string cName = cList[1].ToString();

                                                        CityItem cItem = new CityItem()
                                                        {
                                                            ChildList = new List<CityItem>(),
                                                            Parent = pItem,
                                                            Pingyin = CityManager.Instance.GetPinYin(cName, out p1),
                                                            PyHead = p1,
                                                            Text = cName
                                                        };

                                                        // A city name seen twice keeps the later value.
                                                        dict[cName] = cList[2].ToString();

                                                        pItem.ChildList.Add(cItem);
                                                    }
                                                }
                                            }
                                            mainConfig.SetValues(dict);


                                            // Save records the new URL and the refresh date, so
                                            // the next Refresh compares against this URL.
                                            Save();
                                        }
                                        else
                                        {
                                            LogManager.Error(Tag + "Refresh: provContent is:", null, provContent);
                                        }
                                    }
                                    else
                                    {
                                        LogManager.Error(Tag + "Refresh 5: body is:", null, body);
                                    }
                                }
                                else
                                {
                                    LogManager.Error(Tag + "Refresh 4: body is:", null, body);
                                }
                            }
                            else
                            {
                                LogManager.Error(Tag + "Refresh 3: body is null");
                            }
                        }
                        else
                        {
                            LogManager.Error(Tag + "Refresh: Url Is same");
                        }
                    }
                    else
                    {
                        LogManager.Error(Tag + "Refresh 2: body is:", null, body);
                    }
                }
                else
                {
                    LogManager.Error(Tag + "Refresh: body is null");
                }
            }
        }
    }
}
