/*
 * Downloads a city's district list and, optionally, each district's streets. The constructor reads
 * the config element: its text is a URL format with {0} for the city id, getSubUrl is the street
 * endpoint, and encode names the page encoding. GetAreaByCityId fetches the city page, turns the
 * options of its district select into CityItem nodes with spellings, and, when areaPath is given,
 * POSTs once per district and writes the street names to that file. It returns null when the page
 * is empty or lacks the district select.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Xml;
using HouseCommon;
using System.IO;
using HouseClient;
using Openlab.Utils.Html;


namespace HouseCommon
{
    public class CityAreaManager
    {

        private SimpleHousePostData _getHelper;
        public CityAreaManager(XmlElement ele)
        {
            string encode = ele.GetAttribute("encode");
            if (string.IsNullOrEmpty(encode))
            {
                encode = "utf-8";
            }
            // Used with string.Format, so literal braces in the format text would need doubling.
            _urlFormat = ele.FirstChild.Value;
            _getSubUrl = ele.GetAttribute("getSubUrl");
            // encode falls back to utf-8 when the attribute is absent or empty;
            // Encoding.GetEncoding throws on an unknown name.
            HttpClient client = new HttpClient(null, Encoding.GetEncoding(encode));
            _getHelper = new SimpleHousePostData(client);
        }
        /// <summary>
        /// District list only: no street requests are made and no file is written.
        /// </summary>
        public List<CityItem> GetAreaByCityId(string cityId)
        {
            return GetAreaByCityId(cityId, null);

        }
        private string Tag = "CityAreaManager.";
        private string _urlFormat = null;
        private string _getSubUrl = null;

        public List<CityItem> GetAreaByCityId(string cityId, string areaPath)
        {
            ///源版本的格式化地域
            string body = _getHelper.DownloadString(string.Format(_urlFormat, cityId));
            if (!string.IsNullOrEmpty(body))
            {
                if (body.Contains("district_id"))
                {
                    HtmlDocument doc = HtmlDocument.Create(body);
                    var ele = doc.GetElementById("id_district_id");
                    if (ele != null)
                    {
                        StringBuilder sb = new StringBuilder(128);
                        var list = ele.GetElementsByTagName("option");
                        List<CityItem> subList = new List<CityItem>(list.Count);
                        // Starts at 1, so the first option is never turned into a district.
                        for (int i = 1; i < list.Count; i++)
                        {
                            string cityName = list[i].Text;
                            
                            string id = list[i].GetAttributeString("value", string.Empty);
                            string head;
                            // GetPinYin only uses the spell helper, so this works without Initial.
                            string pyin = CityManager.Instance.GetPinYin(cityName, out head);
                            // District nodes are created with no Parent and no ChildList.
                            CityItem temp = new CityItem();
                            temp.Text = cityName;
                            temp.Pingyin = pyin;
                            temp.PyHead = head;
                            subList.Add(temp);
                           if (!string.IsNullOrEmpty(areaPath))
                            {
                            /// 获取街道信息
                                _getHelper.BrowseModel = _getHelper.BrowseModel.Clone();  
                                _getHelper.BrowseModel.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                           
                                // The form body sends the city id, the district value and
                                // with_all_option=1.
                                byte[] data = _getHelper.BrowseModel.UploadData(_getSubUrl, "POST",
                                _getHelper.HtmEncoding.GetBytes("domain=" + cityId + "&district_id=" + id + "&with_all_option=1"));
                                string result = _getHelper.HtmEncoding.GetString(data);
                                if (!string.IsNullOrEmpty(result))
                                {
                                       
                                    // Each district that returns streets becomes one line of the
                                    // form "name|street,street,". For district A with streets x
                                    // and y and district B with z, the file reads "A|x,y," then a
                                    // new line and "B|z,". Districts whose POST returns nothing
                                    // are still added to the list but not to the file.
                                    if (sb.Length > 0)
                                    {
                                        sb.AppendLine();
                                    }
                                    sb.Append(cityName + "|");

                                    // The reply is an array of arrays with the name at index 1, and
                                    // any other reply gives no streets; entries named 不限 or 其他
                                    // are left out.
                                    ArrayList list2 = JSON.JsonDecode(result) as ArrayList ?? new ArrayList();
                                    ArrayList item;
                                    string subName;
                                    foreach (object li in list2)
                                    {
                                        item = li as ArrayList;
                                        subName = item[1].ToString();
                                        if (subName == "不限" || subName == "其他")
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            sb.Append(subName+",");
                                        }
                                    }
                                }
                            }
                        }
                        // The file is only written after every district has been handled, and it
                        // replaces any earlier content.
                        if (!string.IsNullOrEmpty(areaPath))
                        {
                            File.WriteAllText(areaPath, sb.ToString(), Encoding.UTF8);
                        }
                        return subList;
                       
                    }
                    else
                    {
                         // The marker text was present but the district select was not found.
                         LogManager.Error(Tag + "GetAreaByCityId 2: " + cityId +" body is", null, body);
                         return null;
                    }
                }
                else
                {
                    // The page lacks the district marker, so no district list can be read.
                    LogManager.Error(Tag + "GetAreaByCityId 1: " + cityId + " body is", null, body);
                    return null;
                }
               
            }
            else
            {
                LogManager.Error(Tag + "GetAreaByCityId: " + cityId + " body is null");
            
                return null;
            }
        }
    }
}
