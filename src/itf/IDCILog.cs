/*
 * Declares severity levels and a logging contract that forwards to a Common.Logging ILog.
 */
using Common.Logging;


namespace vs.com.dalbero.quabenex.telrerel.dci.ped.itf
{
	/// <summary>
	/// Lower values are more severe. The numbers 3 to 5 are unused, and _MAX aliases TRACE as the
	/// highest value.
	/// </summary>
	public enum DCILogLevel : int
	{ 
		FATAL = 0, 
		ERROR = 1, 
		WARN = 2,
		INFO = 6, 
		DEBUG = 7,
		TRACE = 8,
		_MAX = TRACE
	}

	/// <summary>
	/// int levels handed to IDCILog.write.
	/// </summary>
	public static class IDCILogLevel
	{
		public const int LL_ERROR = (int)DCILogLevel.ERROR;
	}

	public interface IDCILog
	{
        /// <summary>
        /// IDCILog所代理的目标，如果不设置则返回null（但不能为null，如果为null则可通过该属性提供一个默认的即可）
        /// </summary>
        ILog ILogCommon { get; set; }
		/// <summary>
		/// 必须是public，以便外部接口知道需要传递什么值
		/// </summary>
		DCILogLevel LogLevelMax { set; }
        /// <summary>
        /// 启动日志写入流程
        /// </summary>
        /// <param name="LogLevel">是一个DCILogLevel枚举类型值</param>
        /// <param name="sMsg">所要写入日志的描述性文本</param>
        /// <param name="oValue">被记录的数据值(字段需格式为"{xxx}")</param>
        void write(int LogLevel, string sMsg, object oValue);
	}
}
