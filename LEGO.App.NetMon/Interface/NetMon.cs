/*
 * Public entry point: NetMonInitializeParam carries the settings, and NetMon forwards calls to an
 * IImplement chosen by name at initialization. Until Initialize succeeds, calls go to NetMonNull
 * and report success without sending anything. Exceptions from the implementation are logged as
 * fatal and returned as error codes.
 */
using System;
using System.Linq;
using System.Reflection;
using LEGO.App.NetMon.Implement;
using LEGO.App.NetMon.Interface;

namespace LEGO.App.NetMon.Interface
{
	public class NetMonInitializeParam
	{
		public string env;
		public string uuid;
		public Func<string> GetMemberId;
		public Func<string> GetLanguage;
		public string gameCode;
		public string gameNumber;
		public string version;
		public string userAgent;
		public string domain;
		public bool useNetInfo;
		public int netInfoThreshold;
		public string launcherMode;
		public string publicIp;
		public bool isPcRoom;
		public string provider;
		public string implementClass;
		public bool useHash;

		public BCL.ILogger logger;
		public string logUrl;

		public NetMonInitializeParam()
		{
			// Default 5. The speed report compares the rate in mega units against it.
			netInfoThreshold = 5;
		}

		/// <summary>
		/// Requires every listed string to be non-empty and the threshold to be positive.
		/// GetMemberId, GetLanguage, publicIp, provider, launcherMode and logger are not checked.
		/// </summary>
		public bool IsValid()
		{
			return !string.IsNullOrEmpty(env) &&
				   !string.IsNullOrEmpty(uuid) &&
				   !string.IsNullOrEmpty(version) &&
				   !string.IsNullOrEmpty(userAgent) &&
				   !string.IsNullOrEmpty(domain) &&
				   !string.IsNullOrEmpty(gameCode) &&
				   !string.IsNullOrEmpty(gameNumber) &&
				   !string.IsNullOrEmpty(implementClass) &&
				   !string.IsNullOrEmpty(logUrl) &&
				   netInfoThreshold > 0;
		}
	}

	public class NetMon
	{
		private IImplement _implement;
		private NetMonInitializeParam _param;

		public NetMon()
		{
			// Starts with the no-op implementation so that calls made before Initialize do not
			// fail.
			_implement = new NetMonNull();
		}

		public uint Initialize(NetMonInitializeParam param)
		{
			string logPrefix = "NetMon::Initialize";

			try
			{
				if (!param.IsValid()) return Model.Error.NETMON_ERROR_INVALID_PARAM;

				_param = param;

				if (string.IsNullOrEmpty(_param.implementClass)) return _implement.Initialize(_param);

				// Looks up the class by simple name among this assembly's types, such as
				// "NetMonImpl" or "NetMonNull", and the first match wins.
				var type = Assembly.GetExecutingAssembly().GetTypes().FirstOrDefault(t => t.Name == _param.implementClass);
				if (type != null)
				{
					// A type that does not implement IImplement gives null from the cast, which is
					// reported as NETMON_ERROR_INVALID_PARAM.
					_implement = Activator.CreateInstance(type) as IImplement;
					if (_implement == null) return Model.Error.NETMON_ERROR_INVALID_PARAM;
				}
				else
				{
					return Model.Error.NETMON_ERROR_INVALID_PARAM;
				}

				return _implement.Initialize(_param);
			}
			catch (Exception e)
			{
				// Any exception, including one thrown while creating the instance, is reported as
				// NETMON_ERROR_IMPLEMENT_CLASS.
				_param.logger?.Fatal(logPrefix + " : " + e.Message, e);
				return Model.Error.NETMON_ERROR_IMPLEMENT_CLASS;
			}
		}

		public uint SendDownloadSpeed(long bps, long size)
		{
			string logPrefix = "NetMon::SendDownloadSpeed";

			try
			{
				return _implement.SendDownloadSpeed(bps, size);
			}
			catch (Exception e)
			{
				_param.logger?.Fatal(logPrefix + " : " + e.Message, e);
				return Model.Error.NETMON_ERROR_SEND_DATA;
			}
		}

		public uint SendDownloadError(string url, int errorCode, string errorMessage)
		{
			string logPrefix = "NetMon::SendDownloadError";

			try
			{
				return _implement.SendDownloadError(url, errorCode, errorMessage);
			}
			catch (Exception e)
			{
				_param.logger?.Fatal(logPrefix + " : " + e.Message, e);
				return Model.Error.NETMON_ERROR_SEND_DATA;
			}
		}
	}
}
