/*
 * Recognizes demo silhouette keys: demo.sil. followed by either two or three digits or slot plus
 * one or two digits, such as demo.sil.01 or demo.sil.slot4. Null is never a key.
 */
using System.Text.RegularExpressions;

namespace WaterTD.Game
{
    public static class DemoSilhouettes
    {
        public const string Prefix = @"demo.sil.";
        static readonly Regex KeyShape = new Regex(@"^demo\.sil\.([0-9]{2,3}|slot[0-9]{1,2})$");

        public static bool IsKey(string key) => key != null && KeyShape.IsMatch(key);

        public static string For(string sourceKey)
        {
            return null;
        }
    }
}
