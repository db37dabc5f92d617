/*
 * Reports the current thread's culture name and checks it against fixed lists, so a culture
 * outside a list, such as "zh-TW" or "en-AU", does not match.
 */
using System.Threading;

namespace LEGO.BCL
{
    public static class Locale
    {
        public static string Language()
        {
            return Thread.CurrentThread.CurrentCulture.Name;
        }

        public static bool IsKorean()
        {
            return Language() == "ko-KR";
        }

        public static bool IsChinese()
        {
            var language = Language();
            return language == "zh-CN" || language == "zh-HK";
        }

        public static bool IsEnglish()
        {
            var language = Language();
            return language == "en-US" || language == "en-GB" || language == "en-NZ";
        }
    }
}
