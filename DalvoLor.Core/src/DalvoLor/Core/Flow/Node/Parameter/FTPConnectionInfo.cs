using NL2.Model;

namespace DalvoLor.Core.Flow.Node.Parameter
{
    /// <summary>
    /// FTP连接信息
    /// </summary>
    public class FTPConnectionInfo : BaseModel
    {
        /// <summary>
        /// FTP服务器地址
        /// </summary>
        public string ServerAddress { get; set; }

        /// <summary>
        /// 端口（常用）
        /// </summary>
        public string Port { get; set; }

        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// 密码
        /// </summary>
        public string Password { get; set; }
    }
}
