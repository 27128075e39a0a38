/*
 * Entry point with an empty Main; GetCurrentPath returns the executing assembly's folder with a
 * trailing separator.
 */
using System.IO;
using System.Reflection;
using Microsoft.Win32;
namespace HouseClient
{
    class Program
    {
        static void Main(string[] args)
        {
        }
        public static string GetCurrentPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
        }
    }
}
