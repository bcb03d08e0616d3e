using NL2.Model;

namespace DalvoLor.Core.Flow.Node.Parameter
{
    /// <summary>
    /// 本地日志打包
    /// </summary>
    public class LogPackageInfo : BaseModel
    {
        /// <summary>
        /// 日志目录：D:\logs
        /// </summary>
        public string LogPath { get; set; }

        /// <summary>
        /// 日志压缩包目录：D:/uploadlog
        /// </summary>
        public string LogZipPath { get; set;}

        /// <summary>
        /// 日志压缩包名称：demo.zip
        /// </summary>
        public string LogZipName { get; set;}
    }
}
