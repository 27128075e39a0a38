/*
 * Brings dates into the application's range: strings that are empty or fail to parse become the
 * minimum date, 1 January 1900, and any earlier date is raised to it.
 */
using System;
using System.Timers;
using System.Web;
using System.Security.Cryptography;
using HouseClient;
using System.Data.SQLite;
using System.Data.Common;

namespace HouseClient
{
    public class HouseDateTime
    {
        /// <summary>房客通最小时间</summary>
        private static DateTime _MinValue = DateTime.Parse("1900.1.1");
        /// <summary>房客通最大时间</summary>
        private static DateTime _MaxValue = DateTime.Parse("9999-12-31");

        /// <summary>房客通最小时间</summary>
        public static DateTime MinValue
        {
            get { return HouseDateTime._MinValue; }
        }

        /// <summary>房客通最大时间</summary>
        public static DateTime MaxValue
        {
            get { return HouseDateTime._MaxValue; }
        }

        /// <summary>房客通时间转化函数</summary>
        public static DateTime Parse(string dt)
        {
            // Starting from MinValue makes null, empty and unparseable input all return it,
            // because parse errors are swallowed by the catch.
            var date = HouseDateTime.MinValue;
            try
            {
                if (!string.IsNullOrEmpty(dt))
                {
                    date = HouseDateTime.Parse(System.DateTime.Parse(dt));
                }
            }
            catch { }
            return date;
        }

        /// <summary>房客通时间转化函数</summary>
        public static DateTime Parse(DateTime dt)
        {
            // Only the lower bound is enforced: 1899-05-01 becomes 1900-01-01, while later dates
            // pass through unchanged.
            if (dt < HouseDateTime.MinValue)
            {
                dt = HouseDateTime.MinValue;
            }
            return dt;
        }
    }
}
