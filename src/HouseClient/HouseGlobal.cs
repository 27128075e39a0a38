/*
 * Keeps the client's process-wide state in static members of HouseGlobal and defines
 * HouseUserInfo, the logged-in user's record built from one database row. SrvDateTime and CurWatch
 * share a single Stopwatch. Setting the server time restarts that stopwatch, and reading the time
 * adds its elapsed seconds, so the clock keeps moving between syncs without asking the server
 * again. HouseUserInfo.IsMoreSiteAccount reads that clock, so its answer depends on SrvDateTime
 * having been set. OpenUrl launches a URL in the browser registered for the http protocol.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using Microsoft.Win32;
using HouseCommon;
using HouseClient;

namespace HouseClient
{
    public class HouseGlobal
    {
        ///当前信息全局配置
        public static HouseUserInfo CurrentUser
        {
            // Nothing in this class assigns the user, so it stays null until a caller sets it
            // after login.
            get;
            set;
        }

        public static string RandomKey;
        public static string RandomPwd;

        /// <summary>
        /// Starts as null, and nothing in this class fills it, so readers must check before
        /// indexing.
        /// </summary>
        public static string[] DisplayNameList = null;

        /// <summary>
        /// 当前系统时间，通过外部服务器获取
        /// </summary>
        private static DateTime _srvDateTime;
        public static DateTime SrvDateTime
        {
            get
            {
                lock (TimeSyncObject)
                {
                    // Returns the last server time plus the seconds the shared stopwatch has run
                    // since that set. A value set to 10:00:00 reads 10:02:30 after 150 seconds.
                    // Before any set, the base is DateTime.MinValue, so the result is only the
                    // time since the class was initialized.
                    return _srvDateTime.AddSeconds(_st.Elapsed.TotalSeconds);
                }
            }
            set
            {
                lock (TimeSyncObject)
                {
                    _srvDateTime = value;
                    // Reset and then Start restart the count from zero, so elapsed time is
                    // measured from this set. Both run under the getter's lock, so a reader never
                    // sees the new base together with the old elapsed time.
                    _st.Reset();
                    _st.Start();
                }
            }
        }
        /// <summary>
        /// Guards _srvDateTime and _st together. Static field initializers run before the static
        /// constructor, so this object exists before any property access.
        /// </summary>
        private static object TimeSyncObject = new object();

        /// <summary>
        /// 服务器列表
        /// </summary>
        public static string[] ServerIps = null;
        public static string[] MainServerIps = null;

        /// <summary>
        /// 当前用户的站点帐号数量
        /// </summary>
        public static int SiteAccountNum = 0;

        // 每个用户发布房子最大数量
        public static int MaxHouseCount = 500;

        // 购买的升级网站内务账号数量
        public static int VipSiteAccountNum = 0;

        public static int En = 0;
        public static string Et = null;

        public static bool HasAgentInUserArea = true;

        public static Stopwatch CurWatch
        {
            get
            {
                // Exposes the same Stopwatch that SrvDateTime adds to. Stopping, resetting or
                // restarting it through this property shifts the reported server time.
                return _st;
            }
        }

        private static Stopwatch _st = null;
        static HouseGlobal()
        {
            // Started here, before any set, so SrvDateTime advances even if it is read before the
            // server time arrives.
            _st = new Stopwatch();
            _st.Start();
        }

        public static void OpenUrl(string url)
        {
            // Reads the shell command registered for the http protocol. The key is opened
            // read-only and closed once the executable path is taken from it.
            RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"http\shell\open\command", false);
            string ssfDefault = key == null ? string.Empty : Convert.ToString(key.GetValue(""));
            // A quoted command such as "C:\b\browser.exe" -- "%1" is cut to the text inside the
            // first pair of quotes, C:\b\browser.exe, which drops the arguments. An unquoted value
            // is used whole.
            if (ssfDefault.Contains("\""))
            {
                ssfDefault = ssfDefault.TrimStart('"');
                ssfDefault = ssfDefault.Substring(0, ssfDefault.IndexOf('"'));
            }
            if (key != null)
                key.Close();
            // With no registered command, the URL itself is started and the shell picks a handler.
            // Otherwise the browser executable gets the URL as its only argument.
            if (string.IsNullOrEmpty(ssfDefault))
            {
                Process.Start(url);
            }
            else
            {
                Process.Start(ssfDefault, url);
            }
        }
    }
}

namespace HouseCommon
{
    /// <summary>
    /// Holds one user's account, contact, verification and VIP data. Values come from the
    /// SqlDataReader constructor, or are set directly after the parameterless one.
    /// </summary>
    public class HouseUserInfo
    {
        public int UserId;
        public string UserName;
        public string Password;
        public HouseUserType UserType;
        public DateTime ServiceEndDate;
        public string DisplayName;
        public string City;
        public string CompanyName;
        public string StoreName;
        public string MobileNO;
        public string Telephone;
        public string Email;
        public string CityId;
        public bool IsCompanyUser = false;
        public DateTime LastLogin;
        public int Score;
        public int PasswordVer;
        /// <summary>
        /// Stays None unless the row has a non-null SaveMode column.
        /// </summary>
        public HouseCommon.HouseSaveMode SaveModel = HouseSaveMode.None;

        // 身份证号码
        public string IDCardCode;

        // 推荐邀请用户ID
        public int InviteUserId;

        // 个人照片
        public string ImageSelf;
        // 身份证
        public string ImageIDCard;
        // 名片
        public string ImageVisitingCard;
        // 营业执照 
        public string ImageBusinessLicense;

        public bool IdentityVerified;
        public DateTime RegisterTime;
        // 用户所在城市区域
        public string CityArea;

        public string OICQ;
        // 积分
        public int Integral;

        public int VipType;

        public DateTime VipTime;

        public int PicVer;

        public string[] MobileList;
        public int VipUserExpires = 2;
        public int VipUserDelete = 3;

        public string CloudUser;
        public string CloudPwd;

        public DateTime RentedVersion;

        /// <summary>
        /// Stays 0 unless the row carries a non-null ServerId.
        /// </summary>
        public int ServerId = 0;

        public HouseUserInfo()
        {

        }

        public bool IsMoreSiteAccount
        {
            get
            {
                // True only when VipTime is still later than the server clock and VipType has
                // every bit of the MoreSiteAccountUser flag set. VipType is a bit mask, so other
                // flags may be set alongside it. A VipTime left at its default DateTime.MinValue
                // is never later, so such users get false.
                if (VipTime > HouseGlobal.SrvDateTime)
                {
                    if ((VipType & (int)HouseCommon.VipType.MoreSiteAccountUser) == (int)HouseCommon.VipType.MoreSiteAccountUser)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public HouseUserInfo(SqlDataReader dr)
        {
            // Columns 0 to 13 are read by position, so the query must return them in this order:
            // id, user name, password, user type, service end, display name, city, company, store,
            // mobile, telephone, email, city id, last login. RegisterTime, Score and PasswordVer
            // are read by name. The int casts on columns 0 and 3 and on Score and PasswordVer
            // throw if the value is DBNull.
            UserId = (int)dr[0];
            UserName = dr[1].ToString();
            Password = dr[2].ToString();
            UserType = (HouseUserType)(int)dr[3];
            ServiceEndDate = Convert.ToDateTime(dr[4]);
            DisplayName = dr[5].ToString();
            City = dr[6].ToString();
            CompanyName = dr[7].ToString();
            StoreName = dr[8].ToString();
            MobileNO = dr[9].ToString();
            Telephone = dr[10].ToString();
            Email = dr[11].ToString();
            CityId = dr[12].ToString();
            RegisterTime = Convert.ToDateTime(dr["RegisterTime"]);
            LastLogin = Convert.ToDateTime(dr[13]);
            Score = (int)dr["Score"];
            PasswordVer = (int)dr["PasswordVer"];

            // The remaining fields are read only for rows with at least 17 columns; a shorter row
            // leaves them at their defaults. In a longer row, each named column below must exist,
            // because the reader's name indexer throws for an unknown name.
            if (dr.FieldCount > 16)
            {
                if (!(dr["InviteUserId"] == DBNull.Value))
                {
                    // A value that does not parse leaves InviteUserId at 0.
                    int.TryParse(dr["InviteUserId"].ToString(), out InviteUserId);
                }


                this.ImageSelf = dr["ImageSelf"] != DBNull.Value ? dr["ImageSelf"].ToString() : string.Empty;
                this.ImageIDCard = dr["ImageIDCard"] != DBNull.Value ? dr["ImageIDCard"].ToString() : string.Empty;
                this.ImageVisitingCard = dr["ImageVisitingCard"] != DBNull.Value ? dr["ImageVisitingCard"].ToString() : string.Empty;
                this.ImageBusinessLicense = dr["ImageBusinessLicense"] != DBNull.Value ? dr["ImageBusinessLicense"].ToString() : string.Empty;
                this.IDCardCode = dr["IDCardCode"] != DBNull.Value ? dr["IDCardCode"].ToString() : string.Empty;

                // A DBNull value becomes an empty string, which bool.TryParse rejects, so the
                // field stays false. A bit column's True or False text parses.
                bool.TryParse(dr["IdentityVerified"] == null ? string.Empty : dr["IdentityVerified"].ToString(), out IdentityVerified);

                var val = dr["CityArea"];
                if (val == DBNull.Value)
                {
                    CityArea = string.Empty;
                }
                else
                {
                    CityArea = val.ToString();
                }

                var val2 = dr["OICQ"];
                if (val2 == DBNull.Value)
                {
                    OICQ = string.Empty;
                }
                else
                {
                    OICQ = dr["OICQ"].ToString();
                }

                var val3 = dr["Integral"];
                if (val3 == DBNull.Value)
                {
                    Integral = 0;
                }
                else
                {
                    Integral = int.Parse(dr["Integral"].ToString());
                }

                // Unlike CityArea, OICQ and Integral, the checks from here on assign nothing on
                // DBNull, so those fields keep their defaults: null arrays and strings, 0,
                // DateTime.MinValue, or None.
                var val4 = dr["MobileList"];
                if (val4 != DBNull.Value)
                {
                    // Split keeps empty entries, so a,,b gives three entries and the middle one is
                    // empty.
                    MobileList = val4.ToString().Split(',');
                }

                var val5 = dr["PicVer"];
                if (val5 != DBNull.Value)
                {
                    PicVer = int.Parse(val5.ToString());
                }

                var val6 = dr["VipType"];
                if (val6 != DBNull.Value)
                {
                    VipType = int.Parse(val6.ToString());
                }

                var val7 = dr["VipTime"];
                if (val7 != DBNull.Value)
                {
                    VipTime = Convert.ToDateTime(val7);
                }

                if (dr["CloudUser"] != DBNull.Value)
                {
                    this.CloudUser = dr["CloudUser"].ToString();
                }

                if (dr["CloudPass"] != DBNull.Value)
                {
                    this.CloudPwd = dr["CloudPass"].ToString();
                }

                // A DBNull RentedVersion becomes HouseDateTime.MinValue; any other value goes
                // through HouseDateTime.Parse as text.
                RentedVersion = dr["RentedVersion"] == DBNull.Value ? HouseDateTime.MinValue : HouseDateTime.Parse(dr["RentedVersion"].ToString());

                if (dr["SaveMode"] != DBNull.Value)
                {
                    SaveModel = (HouseSaveMode)Convert.ToInt32(dr["SaveMode"]);
                }

                if (dr["ServerId"] != DBNull.Value)
                {
                    ServerId = Convert.ToInt32(dr["ServerId"]);
                }
            }
        }

        public bool IsVip
        {
            get
            {
                // Compares against the local clock, DateTime.Now, not SrvDateTime, so the PC's
                // clock decides expiry here. An Admin or Audit user is never IsVip, because
                // UserType must equal Vip.
                return UserType == HouseUserType.Vip && ServiceEndDate > DateTime.Now;
            }
        }

        public bool IsAdmin
        {
            get
            {
                return UserType == HouseUserType.Admin;
            }
        }

        public bool IsAudit
        {
            get
            {
                return UserType == HouseUserType.Audit;
            }
        }
    }
}
