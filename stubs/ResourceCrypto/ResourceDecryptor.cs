// Stand-in for the hidden-string source that the code calls and that cannot be had here.
// It decodes nothing and holds no text of the product: every id gives a placeholder made from
// the id alone, "_" followed by its digits, so that equal ids give equal text, the text is a
// valid XML name, and ToUpper leaves it as it is.
using System.Globalization;

namespace ResourceCrypto
{
    internal static class ResourceDecryptor
    {
        public static string GetResourceString(int id)
        {
            return "_" + id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
