/*
 * Static helpers for site and city checks and for the program's folders. Both CheckSite overloads
 * end in CityManager.Instance, which is initialized on every call before the check runs. The
 * folder paths are built from the executing assembly's location.
 */
using System.IO;
using System.Reflection;


namespace HouseCommon
{
    /// <summary>
    /// 地区和区域管理
    /// </summary>
    public class HouseAreaManager
    {
        /// <summary>
        /// 检查当前选择的城市是否是当前站点
        /// </summary>
        /// <param name="city"></param>
        /// <returns></returns>
        public static bool CheckSite(string siteName,string city)
        {
            string py;
            return CheckSite(siteName, city, out py);
        }

        /// <summary>
        /// 检查当前选择的城市是否是当前站点
        /// </summary>
        /// <param name="city"></param>
        /// <returns></returns>
        public static bool CheckSite(string siteName, string city, out string py)
        {
            CityManager.Instance.Initial();
            // Because Initial runs before each check, callers need not prepare CityManager first.
            // py comes straight from CityManager.
            return CityManager.Instance.CheckSite(siteName, city, out py);
        }

        /// <summary>
        /// 取得当前程序所在目录
        /// </summary>
        public static string GetCurrentPath
        {
            get
            {
                // Ends with a directory separator, so a file name can be appended directly.
                return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
            }
        }

        public static string DownloadDirectory
        {
            get
            {
                string dir = Path.Combine(GetCurrentPath, "TempDownload");
                // The folder is created on each read if it is missing, so callers can write into
                // it at once.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                return dir;
            }
        }

    }
}
