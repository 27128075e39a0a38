/*
 * Declares HouseConfig with one public string constant, Key.
 */
namespace HouseCommon
{
    public class HouseConfig
    {
        public const string Key = "jalvarix";
    }
}
