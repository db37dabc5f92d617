/*
 * Result codes as uint. Success is 0, and each failure code starts with 0xE0, with 0xE001 or
 * 0xE002 in its high half matching NETMON_ERROR_INTERNAL or NETMON_ERROR_EXTERNAL.
 */
namespace LEGO.App.NetMon.Model
{
	public static class Error
	{
		public const uint NETMON_SUCCESS = 0;
		public const uint NETMON_FAILED = 0xE0000000;

		public const uint NETMON_ERROR_INTERNAL = 0xE0010000;
		public const uint NETMON_ERROR_EXTERNAL = 0xE0020000;
		public const uint NETMON_ERROR_INIT = 0xE0010001;
		public const uint NETMON_ERROR_INVALID_PARAM = 0xE0010003;
		public const uint NETMON_ERROR_NOT_INIT = 0xE0010004;
		public const uint NETMON_ERROR_INIT_BODY = 0xE0010006;
		public const uint NETMON_ERROR_SEND_DATA = 0xE0010007;
		public const uint NETMON_ERROR_SEND = 0xE0020008;
		public const uint NETMON_ERROR_IMPLEMENT_CLASS = 0xE0020009;
		public const uint NETMON_ERROR_JSON_PARSING = 0xE0020009;

	}
}
