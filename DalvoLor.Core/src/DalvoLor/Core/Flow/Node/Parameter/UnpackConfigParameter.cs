using NL2.Model;

namespace DalvoLor.Core.Flow.Node.Parameter
{
    /// <summary>
    /// 压缩包解压配置
    /// </summary>
    public class UnpackConfigParameter : BaseModel
    {
        /// <summary>
        /// 升级包文件存放目录
        /// </summary>
        public string UnpackFilePath { get; set; }

        /// <summary>
        /// 升级包锁定文件的文件名（解压密码）
        /// </summary>
        public string UnpackLockFileName { get; set; }

        /// <summary>
        /// 升级包压缩包的文件名（带文件后缀）
        /// </summary>
        public string UnpackZipFileName { get; set;}
    }
}
