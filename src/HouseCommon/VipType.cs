/*
 * Declares account types: an ordinary account, and one that manages accounts across multiple
 * sites.
 */
using System.Timers;
using System.Web;
using System.Security.Cryptography;
using HouseClient;
using System.Data.SQLite;

namespace HouseCommon
{
    public enum VipType
    {
        /// <summary>普通账号</summary>
        None = 0,
        /// <summary>多站点账号管理</summary>
        MoreSiteAccountUser = 1
    }
}
