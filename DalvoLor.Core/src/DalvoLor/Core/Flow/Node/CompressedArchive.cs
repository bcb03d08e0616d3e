/*
 * Unpacks an upgrade package archive into an "updateFiles" folder next to it after a chain of
 * checks, each of which ends the node with a failure message. The package name comes from the
 * InstallPackage input, parsed as InstallPackageParameter. The folder, archive name and lock file
 * name come from an UnpackConfigParameter obtained through OutputAutomatic. The checks run in this
 * order: the folder exists, the archive is present, the archive file exists, the lock file is
 * present, and then any earlier updateFiles folder is removed. For zip archives, success also
 * requires the expected executable inside updateFiles.
 */
using NL2.Model;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DalvoLor.Core.Common;
using DalvoLor.Core.Helper;
using DalvoLor.Core.Flow.Node.Parameter;

namespace DalvoLor.Core.Flow.Node
{
    /// <summary>
    /// 解压升级包文件
    /// </summary>
    public class CompressedArchive : BaseNode
    {
        protected override void Run()
        {
            UpdateUI(NodeRunStatus.Running, RunTip);
            var flag = Input(Constants.InstallPackage, false, @"{}");
            var installPackageParameter = ConvertToModel<InstallPackageParameter>(flag);
            var unpackConfigParameter = OutputAutomatic<UnpackConfigParameter>(PluginsConstants.UnpackConfigParameter);
            try
            {
                // This check uses the path exactly as configured, before it is normalised below.
                if (!Directory.Exists(unpackConfigParameter.UnpackFilePath))
                {
                    UpdateUI(NodeRunStatus.Note, $"文件目录不存在：{unpackConfigParameter.UnpackFilePath}");
                    UpdateUI(NodeRunStatus.Failed);
                    Output(false, $"文件目录不存在:{unpackConfigParameter.UnpackFilePath}");
                    return;
                }
                // Normalises the path to backslashes with no trailing slash; for example,
                // "D:/pkg/" becomes "D:\pkg", so later joins with "/" produce exactly one
                // separator.
                unpackConfigParameter.UnpackFilePath = unpackConfigParameter.UnpackFilePath.TrimEnd('/').Replace("/", "\\");
                //判断压缩包文件是否存在
                if (!CheckHelper.CheckDirectoryFilesExist(unpackConfigParameter.UnpackFilePath, unpackConfigParameter.UnpackZipFileName, ""))
                {
                    UpdateUI(NodeRunStatus.Note, $"压缩包文件不存在：{unpackConfigParameter.UnpackZipFileName}");
                    UpdateUI(NodeRunStatus.Failed);
                    Output(false, $"压缩包文件不存在：{unpackConfigParameter.UnpackZipFileName}");
                    return;
                }
                // The full path is tested directly as well, so both this test and the helper check
                // above must pass.
                if (!File.Exists($"{unpackConfigParameter.UnpackFilePath}/{unpackConfigParameter.UnpackZipFileName}"))
                {
                    UpdateUI(NodeRunStatus.Note, $"压缩包文件不存在：{unpackConfigParameter.UnpackZipFileName}");
                    UpdateUI(NodeRunStatus.Failed);
                    Output(false, $"压缩包文件不存在：{unpackConfigParameter.UnpackZipFileName}");
                    return;
                }
                //判断升级包锁定文件是否存在
                if (!CheckHelper.CheckDirectoryFilesExist(unpackConfigParameter.UnpackFilePath, unpackConfigParameter.UnpackLockFileName, ""))
                {
                    UpdateUI(NodeRunStatus.Note, $"升级包锁定文件不存在：{unpackConfigParameter.UnpackLockFileName}");
                    UpdateUI(NodeRunStatus.Failed);
                    Output(false, $"升级包锁定文件不存在：{unpackConfigParameter.UnpackLockFileName}");
                    return;
                }

                //清除上一次继承的程序
                if (Directory.Exists(unpackConfigParameter.UnpackFilePath + "/updateFiles"))
                {
                    Directory.Delete(unpackConfigParameter.UnpackFilePath + "/updateFiles", true);
                    // If the folder is still present after the delete, extraction would collide
                    // with the old files, so the node stops here.
                    if (Directory.Exists(unpackConfigParameter.UnpackFilePath + "/updateFiles"))
                    {
                        UpdateUI(NodeRunStatus.Note, $"解压程序时，升级包目录存在未知异常");
                        UpdateUI(NodeRunStatus.Failed);
                        Output(false, $"解压程序时，升级包目录存在未知异常");
                        return;
                    }
                }

                // Only names ending in ".rar" take this branch; "library.zip" goes to the zip branch.
                if (unpackConfigParameter.UnpackZipFileName.EndsWith(".rar", StringComparison.OrdinalIgnoreCase))        //rar压缩包
                {
                    var dllPath = @"C:\Program Files\WinRAR\WinRAR.exe";
                    var tag1 = ZipFileHelper.GetZipFileNameCase(unpackConfigParameter.UnpackFilePath, ".rar");
                    if (string.IsNullOrEmpty(tag1))
                    {
                        dllPath = PathHelper.ConfigurationFacPath + @"\Config\WinRAR.exe";
                    }
                    else
                    {
                        dllPath = tag1;
                    }
                }
                else                                                                //zip压缩包
                {
                    //通过ZipFile解压一级文件
                    var tag = unpackConfigParameter.UnpackFilePath + "/" + unpackConfigParameter.UnpackZipFileName;
                    // The path mixes separators, for example "D:\pkg/updateFiles", which Windows
                    // file APIs accept.
                    var path = unpackConfigParameter.UnpackFilePath + "/updateFiles";
                    try
                    {
                        ZipFile.ExtractToDirectory(tag, path);      //文件解压缩，单级文件
                        // Runs on the folder that was just extracted, so it works on the
                        // first-level output.
                        ZipFileHelper.UnzipDoubleLayerZip(path);
                        // For example, PackageName "Setup" requires updateFiles/Setup.exe to
                        // exist; otherwise the node fails even though extraction succeeded.
                        if (!File.Exists(path + $"/{installPackageParameter.PackageName}.exe"))
                        {
                            UpdateUI(NodeRunStatus.Note, $"解压程序，zip解压升级包文件错误，错误文件名不存在：/{installPackageParameter.PackageName}.exe");
                            UpdateUI(NodeRunStatus.Failed);
                            Output(false, $"解压程序，zip解压升级包文件错误，错误文件名不存在：/{installPackageParameter.PackageName}.exe");
                            return;
                        }
                        UpdateUI(NodeRunStatus.Note, $"解压程序，zip解压升级包文件成功");
                        Output(true, $"解压程序，zip解压升级包文件成功");
                    }
                    catch (Exception ex)
                    {
                        // Extraction errors report only the exception message, while the outer
                        // catch reports the full ex.ToString().
                        UpdateUI(NodeRunStatus.Note, $"解压程序，zip解压升级包文件错误：{ex.Message.ToString()}");
                        UpdateUI(NodeRunStatus.Failed);
                        Output(false, $"解压程序，zip解压升级包文件错误：{ex.Message.ToString()}");
                        return;
                    }

                }
            }
            catch (Exception ex)
            {
                UpdateUI(NodeRunStatus.Failed);
                Output(false, ex.ToString());
            }
        }

    }
}
