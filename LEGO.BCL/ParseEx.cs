/*
 * Provides string extension methods that parse numbers and booleans without throwing. The
 * SafeTryParseTo methods wrap the framework TryParse calls and set the out value to 0 or false on
 * any failure. They log empty input as a warning, unparsable input as an error and exceptions as
 * fatal, through a static logger set by SetLogger. The SafeParseTo methods call the matching
 * SafeTryParseTo method and turn failure into 0 or false, so a caller cannot tell a parsed zero
 * from a failure.
 */
using System;

namespace LEGO.BCL
{
    public static class ParseEx
    {
        static ILogger _logger;

        public static void SetLogger(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Uses int.TryParse with default integer styles, so " 42 " parses to 42 and "-7" to -7.
        /// Text such as "4.2", "0x10" or "3000000000", which is above int.MaxValue, fails and gives
        /// 0.
        /// </summary>
        public static bool SafeTryParseToInt(this string target, out int ret)
        {
            const string logPrefix = nameof(ParseEx) + "::" + nameof(SafeTryParseToInt);

            try
            {
                if (string.IsNullOrEmpty(target))
                {
                    // Empty input is logged only as a warning, which is milder than the error
                    // logged for text that does not parse.
                    _logger?.Warn(logPrefix + " : target is null or empty!!");
                    ret = 0;
                    return false;
                }

                if (int.TryParse(target, out ret))
                    return true;

                ret = 0;
                _logger?.Error(logPrefix + " : Failed to parse target!! target = " + target);
                return false;
            }
            catch (Exception ex)
            {
                // An out parameter must be assigned on every exit path, so each catch sets ret to
                // 0.
                ret = 0;
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Follows the same steps as SafeTryParseToInt, but uint.TryParse rejects negative values,
        /// so "-1" fails and gives 0.
        /// </summary>
        public static bool SafeTryParseToUInt(this string target, out uint ret)
        {
            const string logPrefix = nameof(ParseEx) + "::" + nameof(SafeTryParseToUInt);

            try
            {
                if (string.IsNullOrEmpty(target))
                {
                    _logger?.Warn(logPrefix + " : target is null or empty!!");
                    ret = 0U;
                    return false;
                }

                if (uint.TryParse(target, out ret))
                    return true;

                ret = 0U;
                _logger?.Error(logPrefix + " : Failed to parse target!! target = " + target);
                return false;
            }
            catch (Exception ex)
            {
                ret = 0U;
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Accepts the full signed 64-bit range, so "3000000000", which overflows int, parses here.
        /// </summary>
        public static bool SafeTryParseToLong(this string target, out long ret)
        {
            const string logPrefix = nameof(ParseEx) + "::" + nameof(SafeTryParseToLong);

            try
            {
                if (string.IsNullOrEmpty(target))
                {
                    _logger?.Warn(logPrefix + " : target is null or empty!!");
                    ret = 0;
                    return false;
                }

                if (long.TryParse(target, out ret))
                    return true;

                ret = 0;
                _logger?.Error(logPrefix + " : Failed to parse target!! target = " + target);
                return false;
            }
            catch (Exception ex)
            {
                ret = 0;
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// As with uint, a negative value fails; anything up to ulong.MaxValue parses.
        /// </summary>
        public static bool SafeTryParseToULong(this string target, out ulong ret)
        {
            const string logPrefix = nameof(ParseEx) + "::" + nameof(SafeTryParseToULong);

            try
            {
                if (string.IsNullOrEmpty(target))
                {
                    _logger?.Warn(logPrefix + " : target is null or empty!!");
                    ret = 0;
                    return false;
                }

                if (ulong.TryParse(target, out ret))
                    return true;

                ret = 0;
                _logger?.Error(logPrefix + " : Failed to parse target!! target = " + target);
                return false;
            }
            catch (Exception ex)
            {
                ret = 0;
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// bool.TryParse accepts only "True" or "False", in any case, with surrounding whitespace
        /// ignored. "1" and "yes" fail and are logged as errors, unlike Ini.ReadBool, which accepts
        /// them.
        /// </summary>
        public static bool SafeTryParseToBool(this string target, out bool ret)
        {
            const string logPrefix = nameof(ParseEx) + "::" + nameof(SafeTryParseToBool);

            try
            {
                if (string.IsNullOrEmpty(target))
                {
                    _logger?.Warn(logPrefix + " : target is null or empty!!");
                    ret = false;
                    return false;
                }

                if (bool.TryParse(target, out ret))
                    return true;

                _logger?.Error(logPrefix + " : Failed to parse target!! target = " + target);
                ret = false;
                return false;
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                ret = false;
                return false;
            }
        }

        /// <summary>
        /// Returns 0 for empty or unparsable text, so "abc" and "0" both give 0. The outer catch
        /// adds a fatal log if the inner call ever throws.
        /// </summary>
        public static int SafeParseToInt(this string target)
        {
            const string logPrefix = nameof(ParseEx) + "::" + nameof(SafeParseToInt);

            try
            {
                return SafeTryParseToInt(target, out var ret) ? ret : 0;
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                return 0;
            }
        }

        /// <summary>
        /// Uses the same pattern as SafeParseToInt with a uint result, so "-5" gives 0.
        /// </summary>
        public static uint SafeParseToUInt(this string target)
        {
            const string logPrefix = nameof(ParseEx) + "::" + nameof(SafeParseToUInt);

            try
            {
                return SafeTryParseToUInt(target, out var ret) ? ret : 0U;
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                return 0U;
            }
        }

        /// <summary>
        /// Uses the same pattern with a long result; on failure SafeTryParseToLong logs and 0 is
        /// returned.
        /// </summary>
        public static long SafeParseToLong(this string target)
        {
            const string logPrefix = nameof(ParseEx) + "::" + nameof(SafeParseToLong);

            try
            {
                return SafeTryParseToLong(target, out var ret) ? ret : 0;
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                return 0;
            }
        }

        /// <summary>
        /// Uses the same pattern with a ulong result and returns 0UL on failure.
        /// </summary>
        public static ulong SafeParseToULong(this string target)
        {
            const string logPrefix = nameof(ParseEx) + "::" + nameof(SafeParseToULong);

            try
            {
                return SafeTryParseToULong(target, out var ret) ? ret : 0UL;
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                return 0UL;
            }
        }

        /// <summary>
        /// Returns true only when parsing succeeds and the value is true, so "False", "yes" and
        /// empty text all give false.
        /// </summary>
        public static bool SafeParseToBool(this string target)
        {
            const string logPrefix = nameof(ParseEx) + "::" + nameof(SafeParseToBool);

            try
            {
                return SafeTryParseToBool(target, out var ret) && ret;
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                return false;
            }
        }
    }
}
