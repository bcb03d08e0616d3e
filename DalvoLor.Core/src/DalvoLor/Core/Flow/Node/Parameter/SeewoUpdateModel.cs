using NL2.Model;

namespace DalvoLor.Core.Flow.Node.Parameter
{
    /// <summary>
    /// 希沃升级模型
    /// </summary>
    public class SeewoUpdateModel : BaseModel
    {
        /// <summary>
        /// 状态 {1：升级中，2：升级失败，3：升级成功}
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// 当前版本
        /// </summary>
        public string SeewoVersion { get; set; }

        /// <summary>
        /// 目标版本
        /// </summary>
        public string SeewoTargetVersion { get; set; }

        /// <summary>
        /// 升级进度
        /// </summary>
        public string SeewoUpdateProgress { get; set; }

        /// <summary>
        /// 下载地址
        /// </summary>
        public string SeewoDownloadUrl { get; set; }

        /// <summary>
        /// 弹框相关
        /// </summary>
        public string SeewoInPopup { get; set; }

        /// <summary>
        /// 圆框相关
        /// </summary>
        public string SeewoRound { get; set; }

        /// <summary>
        /// 升级开始时间
        /// </summary>
        public string SeewoUpdateStartTime { get; set; }

        /// <summary>
        /// 升级结束时间
        /// </summary>
        public string SeewoUpdateEndTime { get; set; }

        /// <summary>
        /// 升级错误码
        /// </summary>
        public string SeewoUpdateErrorcode { get; set; }

        /// <summary>
        /// 升级嘗试次數
        /// </summary>
        public string SeewoUpdateTime { get; set; }
    }
}
