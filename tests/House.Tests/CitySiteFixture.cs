using System;
using System.IO;
using System.Text;
using CitySite;
using HouseClient;
using HouseCommon;
using Xunit;

namespace House.Tests
{
    /// <summary>
    /// Starts the stand-in city site on the port that CityConfig.xml names, lays the shipped
    /// CityConfig.xml with copyFiles entries beside the assembly, empties fktoo/ and the copy
    /// destinations, signs in a user of 广州 and runs CityManager.Instance.Initial() once for the
    /// whole collection.
    /// </summary>
    public class CitySiteFixture : IDisposable
    {
        public const string Site = "http://127.0.0.1:18765/";
        private readonly CitySiteServer _server;

        public CitySiteFixture()
        {
            string current = CityManager.CurrentPath;
            _server = CitySiteServer.Start(18765, Path.Combine(current, "citydata.txt"));
            foreach (string folder in new[] { CityManager.FktongPath, Path.Combine(current, "copydest"), Path.Combine(current, "cutdest") })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            foreach (string name in new[] { "copyme.txt", "cutme.txt", "delme.txt" })
            {
                File.WriteAllText(Path.Combine(current, name), name);
            }
            string config = Path.Combine(current, "CityConfig.xml");
            string text = File.ReadAllText(config, Encoding.UTF8);
            text = text.Contains("<copyFiles>") ? text : text.Replace("</config>",
                "  <copyFiles>\r\n    <file type=\"copy\" folder=\"copydest\">copyme.txt;</file>\r\n" +
                "    <file type=\"cut\" folder=\"cutdest\">\r\n      cutme.txt\r\n    </file>\r\n    <file type=\"del\">delme.txt</file>\r\n" +
                "  </copyFiles>\r\n</config>");
            File.WriteAllText(config, text, Encoding.UTF8);

            HouseGlobal.CurrentUser = new HouseUserInfo { UserName = "tester", City = "广州" };
            CityManager.Instance.Initial();
        }

        public void Dispose()
        {
            _server.Stop();
        }
    }

    [CollectionDefinition("City")]
    public class CityCollection : ICollectionFixture<CitySiteFixture>
    {
    }
}
