/*
 * Returns the string unchanged when it fits, otherwise its first maxLength characters.
 */
namespace Titanium_Blizzard
{
    public static class StringExtensions
    {
        public static string Truncate(this string value, int maxLength)
        {
            if (value.Length <= maxLength)
            {
                return value;
            }
            return value.Substring(0, maxLength);
        }
    }
}
