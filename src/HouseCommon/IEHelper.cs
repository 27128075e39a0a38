/*
 * Opens a URL in the browser registered for the http protocol in the registry. If reading that
 * entry or starting the browser throws, it falls back to the shell. The one-argument overload
 * calls the two-argument one with openInNewWindow false and drops its result.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace HouseCommon
{
	public class IEHelper
	{
        public static void OpenUrl(string url)
        {
            IEHelper.OpenUrl(url, false);
        }

		/// <summary>
		/// 根据系统参数打开IE，Chrome等
		/// </summary>
		/// <param name="url"></param>
		/// <param name="openInNewWindow"></param>
		public static bool OpenUrl(string url, bool openInNewWindow)
		{
		    try
		    {
                RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"http\shell\open\command", false);
                if (key != null)
                {
                    // 默认浏览器的路径
                    string ssfDefault = ((string)key.GetValue(null, null)).Split('"')[1];
                    key.Close();
                    // Both branches start a new browser process with the URL as its argument. They
                    // differ only in that this one builds a Process object first.
                    if (openInNewWindow)
                    {
                        var browser = new Process { StartInfo = { FileName = ssfDefault, Arguments = url } };
                        browser.Start();
                        return true;
                    }
                    else
                    {
                        Process.Start(ssfDefault, url);
                    }
                }
		    }
		    catch (Exception ex)
            {
                try
                {
                    // The fallback hands the URL to the shell; false is returned only if this also
                    // throws.
                    Process.Start(url);

                    return true;
                }
                catch (Exception ex1)
                {
                    return false;
                }
            }

            return true;
		}
	}
}
