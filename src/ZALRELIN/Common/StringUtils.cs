namespace ZALRELIN.Common
{
    public static class StringUtils
    {
        /// <summary>
        /// Lower-cases the text; null stays null.
        /// </summary>
        public static string SafeToLower(string value)
        {
            return value == null ? null : value.ToLower();
        }
    }
}
