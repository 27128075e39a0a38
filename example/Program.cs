/*
 * Does the caller's part of the city configuration: signs a user in for the city given as the
 * argument, loads the configuration, and prints the provinces and cities, that city's districts
 * and streets, and each posting site's id for the city.
 */
using System;
using System.IO;
using System.Xml;
using HouseClient;
using HouseCommon;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            string city = args.Length > 0 ? args[0] : "北京";
            HouseGlobal.CurrentUser = new HouseUserInfo { UserName = "example", City = city, MobileNO = "13900000000" };
            CityManager.Instance.Initial();

            foreach (CityItem province in CityManager.Instance.GetProvinceList())
            {
                Console.WriteLine(province.Text + " (" + province.Pingyin + ")");
                foreach (CityItem item in CityManager.Instance.GetProvincesCitys(province.Text))
                {
                    Console.WriteLine("  " + item.Text + " " + item.Pingyin + " " + item.PyHead);
                }
            }

            Console.WriteLine(city + ":");
            foreach (string area in CityManager.Instance.GetAreaList())
            {
                Console.WriteLine("  " + area + ": " + string.Join(", ", CityManager.Instance.GetCommonList(area)));
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(CityManager.FktongPath, "CityConfig.xml"));
            foreach (XmlElement site in doc.DocumentElement.SelectNodes("site"))
            {
                string siteName = site.GetAttribute("site").Split(',')[0];
                string id;
                bool found = CityManager.Instance.CheckSite(siteName, city, out id);
                Console.WriteLine("site " + siteName + ": " + (found ? id : "no id for " + city));
            }
        }
    }
}
