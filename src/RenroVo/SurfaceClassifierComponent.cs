/*
 * Grasshopper component that sorts a list of Breps into groups of matching shapes and reports the
 * groups three ways. SolveInstance reads the Breps, tolerance, sample count and the all-different
 * switch. It then either gives every Brep its own group or passes the list to
 * SurfaceGeometryClassifier.ClassifySurfaces, which returns a list of groups. Group i becomes data
 * tree branch {i} and one count line, and a Brep-to-group dictionary turns the groups back into
 * one group index per input, in input order. A small assembly-info class supplies the plugin name,
 * icon and id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using System.Drawing;
using System.Windows.Forms;

namespace RenroVo
{
    // 组件类定义
    public class SurfaceClassifierComponent : GH_Component
    {
        public SurfaceClassifierComponent() : base("筛选曲面", "SurfClass",
            "归类筛选不同的曲面", "DRARITRA", "穿云箭") { }
        protected override System.Drawing.Bitmap Icon => SELTETEC.Properties.Resources.draritra_qmsx;
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("曲面输入", "S", "选取曲面", GH_ParamAccess.list);
            // The tolerance is an absolute limit in the classifier: it bounds area and volume
            // differences, bounds the fit error at five times its value and sets the angle
            // rounding step.
            pManager.AddNumberParameter("容差", "T", "设置容差值", GH_ParamAccess.item, 0.01);
            // The classifier splits this count into a per-face grid; 20 becomes 4 by 5 samples.
            pManager.AddIntegerParameter("样本点", "N", "设置采样样本点", GH_ParamAccess.item, 20);
            pManager.AddBooleanParameter("全部不同", "U", "把所有曲面都默认成不一样的曲面", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("分类曲面输出", "CS", "归类好的曲面（每个分组一个分支：{0} 为第一组，{1} 为第二组……）", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("分组索引", "GI", "归类索引", GH_ParamAccess.list);
            pManager.AddTextParameter("分组信息", "GInfo", "归类分组信息", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!QuateTia.GH_PluginLicenseManager.IsLicensed()) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "插件未激活，请激活插件后使用。"); return; }
            // 获取输入参数
            List<Brep> surfaces = new List<Brep>();
            double tolerance = 0.01;
            int samplePoints = 20;
            bool treatAllAsDifferent = false;

            // With no Breps connected GetDataList returns false and nothing is output.
            if (!DA.GetDataList(0, surfaces)) return;
            DA.GetData(1, ref tolerance);
            DA.GetData(2, ref samplePoints);
            DA.GetData(3, ref treatAllAsDifferent);

            if (surfaces.Count == 0) return;

            // 计算结果
            List<List<Brep>> result;

            if (treatAllAsDifferent)
            {
                // 如果启用全部不同，每个曲面自成一组
                result = surfaces.Select(s => new List<Brep> { s }).ToList();
            }
            else
            {
                // 执行正常分类
                SurfaceGeometryClassifier classifier = new SurfaceGeometryClassifier(tolerance, samplePoints);
                result = classifier.ClassifySurfaces(surfaces);
            }

            // 准备输出数据
            DataTree<Brep> surfaceTree = new DataTree<Brep>();
            List<int> groupIndex = new List<int>(); // 每个曲面属于哪颗分组的索引（与原 surfaces 一一对应）
            List<string> info = new List<string>();
            // If the same Brep object appears twice in the input, the later write wins and both
            // positions report the same group index.
            Dictionary<Brep, int> brepToGroup = new Dictionary<Brep, int>(); // 记录每个 brep 所属分组

            for (int i = 0; i < result.Count; i++)
            {
                GH_Path path = new GH_Path(i); // 每个分组用独立数据树分支
                foreach (var surface in result[i])
                {
                    surfaceTree.Add(surface, path);
                    brepToGroup[surface] = i;
                }
                // For example a group of three gives "Group 0: 3 surfaces".
                info.Add($"Group {i}: {result[i].Count} surfaces");
            }

            // 按原始输入顺序保存 GroupIndex
            foreach (var s in surfaces)
            {
                // -1 marks an input Brep that was not found in any group.
                if (brepToGroup.TryGetValue(s, out int g)) groupIndex.Add(g);
                else groupIndex.Add(-1);
            }

            // 设置输出
            DA.SetDataTree(0, surfaceTree);
            DA.SetDataList(1, groupIndex);
            DA.SetDataList(2, info);
        }

        public override Guid ComponentGuid => new Guid("12345678-1234-1234-1234-123456789012");
    }

    // 插件信息类（用于Grasshopper识别）
    public class SurfaceClassifierPluginInfo : GH_AssemblyInfo
    {
        public override string Name => "Surface Classifier";
        public override System.Drawing.Bitmap Icon => SELTETEC.Properties.Resources.draritra_qmsx;
        public override Guid Id => new Guid("87654321-4321-4321-4321-210987654321");
    }
}
