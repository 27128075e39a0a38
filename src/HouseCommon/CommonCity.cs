using System.Timers;
using System.Web;
using System.Security.Cryptography;
using HouseClient;
using Openlab.Framework.Utils;
using System.Data.SQLite;
using Gipmis.Client.Utils;
using System.Data.Common;
namespace HouseCommon
{
    /// <summary>
    /// Takes a page url and returns a city id as a string.
    /// </summary>
    public delegate string DelGetCityId(string url);
}
