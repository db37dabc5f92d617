/*
 * Declares Context, which holds a view controller and a behaviour context, and ILogger, a logging
 * contract with five levels whose Fatal also takes an exception.
 */
using System;
using LEGO.App.Launcher.Rule.Model;

namespace LEGO.App.Launcher.Rule.Interface
{
    public class Context
    {
        public IViewController ViewCtr { get; set; }
        public BehaviourContext BehaviourCxt { get; set; }

        /// <summary>
        /// Returns false if either property is null.
        /// </summary>
        public bool Validate()
        {
            if (ViewCtr == null) return false;
            if (BehaviourCxt == null) return false;

            return true;
        }
    }

    public interface ILogger
    {
        void Debug(string log);
        void Info(string log);
        void Warn(string log);
        void Error(string log);
        void Fatal(string log, Exception ex);
    }
}
