/*
 * Builds Result objects through a static pool keyed by error code, so every factory call with the
 * same code returns the same instance with its message and flag overwritten. A Result held from an
 * earlier call therefore changes when a later call reuses its code.
 */
using System;
using System.Collections.Concurrent;

namespace LEGO.App.Launcher.Rule.Model
{
    class ResultPool
    {
        readonly ConcurrentDictionary<uint, Result> _pool = new ConcurrentDictionary<uint, Result>();

        public Result Get(uint errorCode, string errorMessage, bool isUnexpectedError)
        {
            // On a hit, the stored instance is updated in place and returned; on a miss, a new
            // instance is stored under the code and returned.
            if (_pool.ContainsKey(errorCode))
            {
                var result = _pool[errorCode];
                result.Set(errorCode, errorMessage, isUnexpectedError);
                return result;
            }

            _pool[errorCode] = new Result(errorCode, errorMessage, isUnexpectedError);
            return _pool[errorCode];
        }
    }

    public class Result
    {
        private static readonly ResultPool Pool = new ResultPool();

        public uint ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
        public bool IsUnexpectedError { get; private set; }
        public bool ExitApplication { get; set; }

        public Result(uint errorCode, string errorMessage, bool isUnexpectedError)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
            IsUnexpectedError = isUnexpectedError;
            // Only code 0 starts with ExitApplication false. Set does not change this property, so
            // a pooled instance keeps the value from its creation or from a caller's later
            // assignment.
            ExitApplication = errorCode != 0u;
        }

        public void Set(uint errorCode, string errorMessage, bool isUnexpectedError)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
            IsUnexpectedError = isUnexpectedError;
        }

        public bool IsError()
        {
            // True when the top three bits are all set, so 0xE0000003 counts as an error, while
            // the quit code 0xD0000000 (top bits 110) does not.
            return (ErrorCode & 0xE0000000u) == 0xE0000000u;
        }

        public bool IsSuccess()
        {
            return ErrorCode == 0u;
        }

        public bool IsQuit()
        {
            return ErrorCode == 0xD0000000u;
        }

        public static Result Success()
        {
            return Pool.Get(0u, string.Empty, false);
        }

        public static Result Exception(Exception ex)
        {
            return Pool.Get(0xE0000003u, ex.Message, true);
        }

        public static Result Error(uint errorCode, string message, bool isUnexpectedError = true)
        {
            return Pool.Get(errorCode, message, isUnexpectedError);
        }

        public static Result Quit()
        {
            return Pool.Get(0xD0000000u, string.Empty, false);
        }
    }
}
