/*
 * Declares the enumerations for listing categories, how house data is saved, user account levels
 * and the kind of listing refresh.
 */
using System.Timers;
using System.Web;
using System.Security.Cryptography;
using HouseClient;
using System.Data.SQLite;
namespace HouseCommon
{
    /// <summary>
    /// Each category from House to Want uses its own bit, so values can be combined with bitwise
    /// OR. All is 0xFF, the union of the eight bits from House to Car, and Want at 0x100 lies
    /// outside it.
    /// </summary>
    public enum HouseDataMainType
    {
        /// <summary>住宅信息</summary>
        House = 0x1,
        /// <summary>别墅信息</summary>
        Villa = 0x2,
        /// <summary>商铺信息</summary>
        Shop = 0x4,
        /// <summary>写字楼</summary>
        Office = 0x8,
        /// <summary>厂房</summary>
        Factory = 0x10,
        /// <summary>仓库</summary>
        Store = 0x20,
        /// <summary>土地类型</summary>
        Ground = 0x40,
        /// <summary>车辆信息</summary>
        Car = 0x80,
        /// <summary>所有类型</summary>
        All = 0xFF,
        /// <summary>求购信息</summary>
        Want = 0x100
    }

    public enum HouseSaveMode
    {
        /// <summary>不保存</summary>
        None = 0,
        /// <summary>本地保存</summary>
        Local = 1,
        /// <summary>网络保存</summary>
        Net = 2
    }

    public enum HouseUserType
    {
        /// <summary>普通用户</summary>
        Normal = 0,
        /// <summary>审核用户</summary>
        Audit = 1,
        /// <summary>授信用户</summary>
        Vip = 2,
        /// <summary>收费用户,网站管理员</summary>
        Admin = 3,
        /// <summary>中介代理</summary>
        Agent = 4,
    }
    public enum RefreshType
    {
        /// <summary>普通刷新,发布时间到了自动刷新,或者自动续费</summary>
        Normal = 0,
        /// <summary>预约刷新,选择预约刷新时间的刷新.通常刷新的账号及密码会经过加密处理</summary>
        Bespeak = 1
    }
}
