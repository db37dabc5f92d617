/*
 * A do-nothing implementation where every call returns NETMON_SUCCESS without sending anything.
 * NetMon uses it until Initialize loads another implementation.
 */
using LEGO.App.NetMon.Interface;

namespace LEGO.App.NetMon.Implement
{
	class NetMonNull : IImplement
	{
		#region IImplement
		public uint Initialize(NetMonInitializeParam param)
		{
			return Model.Error.NETMON_SUCCESS;
		}

		public uint SendDownloadSpeed(long bps, long size)
		{
			return Model.Error.NETMON_SUCCESS;
		}

		public uint SendDownloadError(string url, int errorCode, string errorMessage)
		{
			return Model.Error.NETMON_SUCCESS;
		}
		#endregion
	}
}
