/*
 * Provides a context-menu entry that opens the activation dialog; the component has no inputs or
 * outputs, and its solve does nothing. When the dialog returns OK, the entered serial goes to
 * GH_PluginLicenseManager.ActivateSerialAsync on a thread-pool task, and once that completes the
 * component asks for its display to be refreshed.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper.Kernel;
using QuateTia;

namespace RenroVo
{
    /// <summary>
    /// 激活插件组件 - 通过右键菜单弹出激活窗口
    /// </summary>
    public class LicenseActivationComponent : GH_Component
    {
        public LicenseActivationComponent()
            : base("激活插件", "Activate", "点击此组件弹出激活窗口", "DRARITRA", "系统")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // 无输入参数
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // 无输出参数
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // 本组件不参与数据流，仅作为 UI 操作入口
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "激活插件", OnActivateClicked, true);
        }

        private void OnActivateClicked(object sender, EventArgs e)
        {
            var form = new LicenseActivationForm();
            // Only an OK result proceeds; cancelling the modal dialog starts no activation.
            if (form.ShowDialog() == DialogResult.OK)
            {
                string enteredSerial = form.EnteredSerial;
                // The menu handler returns at once while activation is awaited on a background
                // task.
                Task.Run(async () =>
                {
                    await GH_PluginLicenseManager.ActivateSerialAsync(enteredSerial);
                    OnDisplayExpired(true);
                });
            }
        }

        protected override System.Drawing.Bitmap Icon => SELTETEC.Properties.Resources.draritra_jh;

        public override Guid ComponentGuid => new Guid("d8fcbdee-53c4-4c83-a6a5-8bca1c5c1b2d");
    }
}
