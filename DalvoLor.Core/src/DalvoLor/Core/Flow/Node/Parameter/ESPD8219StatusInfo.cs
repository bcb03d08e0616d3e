namespace DalvoLor.Core.Flow.Node.Parameter
{
    /// <summary>
    /// ESDP8219状态信息
    /// </summary>
    public class ESPD8219StatusInfo
    {
        /// <summary>
        /// 串口名称
        /// </summary>
        public string PortName { get; set; }

        /// <summary>
        /// Wifi连接时间
        /// </summary>
        public int Time1 { get; set; }

        /// <summary>
        /// 断电测试时间
        /// </summary>
        public int PowerDownSecond { get; set; }
    }
}
