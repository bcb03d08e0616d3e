using System;
using NL2.Model;

namespace DalvoLor.Core.Flow.Node.Parameter
{
    /// <summary>
    /// 希沃检测
    /// </summary>
    public class SeewoBackup
    {
        /// <summary>
        /// 进度
        /// </summary>
        public double Progress { get; set; }
    }
}
