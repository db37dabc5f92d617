/*
 * Operations every NetMon implementation provides, each returning a Model.Error code.
 */
namespace LEGO.App.NetMon.Interface
{
	interface IImplement
	{
		uint Initialize(NetMonInitializeParam param);
		uint SendDownloadSpeed(long bps, long size);
		uint SendDownloadError(string url, int errorCode, string errorMessage);
	}
}
