/*
 * Starts the license check when Grasshopper loads the assembly, without waiting for it, so loading
 * proceeds at once. The catch only sees failures in starting the task, not failures inside the
 * check.
 */
using Grasshopper.Kernel;
using System;
using System.Threading.Tasks;

namespace QuateTia
{
    public class GH_PluginStartup : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            // 在启动时初始化许可证检查
            try
            {
                Task.Run(async () =>
                {
                    await GH_PluginLicenseManager.InitializeAsync();
                });

                // 返回加载成功
                return GH_LoadingInstruction.Proceed;
            }
            catch (Exception)
            {
                // 如果初始化失败，继续加载（避免影响Grasshopper正常启动）
                // 插件的许可证检查将在需要时进行
                return GH_LoadingInstruction.Proceed;
            }
        }
    }
}
