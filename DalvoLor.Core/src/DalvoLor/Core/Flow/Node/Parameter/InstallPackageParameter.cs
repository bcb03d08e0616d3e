using NL2.Model;

namespace DalvoLor.Core.Flow.Node.Parameter
{
    /// <summary>
    /// MSI升级包参数
    /// </summary>
    public class InstallPackageParameter : BaseModel
    {
        /// <summary>
        /// MSI升级包的本地地址
        /// </summary>
        public string MsiLocalSource { get; set; }

        /// <summary>
        /// MSI名称（不带后缀）
        /// </summary>
        public string PackageName { get; set;}
    }
}
