using NL2.Model;

namespace DalvoLor.Core.Flow.Node.Parameter
{
    /// <summary>
    /// FTP文件信息
    /// </summary>
    public class FTPFileInfo : BaseModel
    {
        /// <summary>
        /// 文件保存目录
        /// </summary>
        public string Save { get; set; }

        /// <summary>
        /// 文件名（demo.bin）
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 文件保存名（当前目录下保存名）
        /// </summary>
        public string FileSaveName { get; set; }
    }
}
