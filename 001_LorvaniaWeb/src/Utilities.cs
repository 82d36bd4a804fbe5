namespace Lorvania
{
    public static class Utilities
    {
        /// <summary>
        /// The number the text holds, or 0 when it holds none
        /// </summary>
        public static int ToInt32(string argValue)
        {
            int wReturn;
            return int.TryParse(argValue, out wReturn) ? wReturn : 0;
        }

        /// <summary>
        /// True for null or an empty text
        /// </summary>
        public static bool IsEmpty(string argValue)
        {
            return string.IsNullOrEmpty(argValue);
        }
    }
}
