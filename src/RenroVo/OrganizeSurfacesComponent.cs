/*
 * Stacks the input Breps in Y and centres them on one X, returning moved copies. SolveInstance
 * reads the list and spacing and passes any list longer than one to OrganizeSurfaces. That method
 * makes two passes over the shapes. The first pass copies each Brep and stacks it upward from Y =
 * 0 by its bounding-box height plus the spacing. The second pass shifts every copy so its
 * bounding-box centre X equals the largest centre X found among the copies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using QuateTia;

namespace RenroVo
{
    /// <summary>
    /// 曲面排布组件 - 垂直排列曲面
    /// </summary>
    public class OrganizeSurfacesComponent : GH_Component
    {
        public OrganizeSurfacesComponent()
          : base("曲面排布", "Organize",
              "把所选曲竖向对齐，竖向等布", 
              "CYJ", "穿云箭")
        {
        }
        
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Surfaces", "S", "Surfaces to organize", GH_ParamAccess.list);
            pManager.AddNumberParameter("Y Spacing", "Y", "Vertical spacing between surfaces", GH_ParamAccess.item, 0.0);
        }
        
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Organized Surfaces", "OS", "Organized surfaces", GH_ParamAccess.list);
        }
        
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // 检查授权状态
            if (!GH_PluginLicenseManager.IsLicensed())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "插件未激活，请激活插件后使用。");
                return;
            }
            
            List<Brep> surfaces = new List<Brep>();
            double ySpacing = 0.0;
            
            // If either input cannot be read, the component stops here and sets no output.
            if (!DA.GetDataList(0, surfaces)) return;
            if (!DA.GetData(1, ref ySpacing)) return;
            
            if (surfaces.Count == 1)
            {
                // 只有一个曲面时直接输出
                DA.SetDataList(0, surfaces);
            }
            else
            {
                // Any count other than one goes through OrganizeSurfaces, which leaves the input
                // Breps untouched and returns new copies.
                List<Brep> organizedSurfaces = OrganizeSurfaces(surfaces, ySpacing);
                DA.SetDataList(0, organizedSurfaces);
            }
        }
        
        /// <summary>
        /// Stacking is done first because the X alignment reads bounding boxes of the
        /// already-stacked copies; both passes use the same boxes computed with accurate=true.
        /// </summary>
        private List<Brep> OrganizeSurfaces(List<Brep> surfaces, double ySpacing)
        {
            List<Brep> organizedSurfaces = new List<Brep>();
            
            // 第一步：垂直排列
            double currentY = 0;
            foreach (var surface in surfaces)
            {
                var bbox = surface.GetBoundingBox(true);
                // Only the Y extent is used for stacking, so a shape's X and Z position are kept
                // until the alignment pass.
                double height = bbox.Max.Y - bbox.Min.Y;
                
                // 将曲面移动到当前Y位置
                double moveY = currentY - bbox.Min.Y;
                // Each Brep's bottom edge is moved to the running Y. For example, with heights 5
                // and 3 and spacing 2, the first bottom lands at 0 and the second at 5 + 2 = 7.
                Transform transform = Transform.Translation(0, moveY, 0);
                
                // The copy is transformed, so the caller's Breps keep their positions; the second
                // pass then moves these copies in place.
                Brep movedSurface = surface.DuplicateBrep();
                movedSurface.Transform(transform);
                
                organizedSurfaces.Add(movedSurface);
                currentY += height + ySpacing;
            }
            
            // 第二步：水平对齐
            // 计算所有曲面的最大中心X坐标
            double maxCenterX = double.MinValue;
            // Because the running maximum starts at double.MinValue, the first centre always
            // replaces it, so any non-empty list yields a real centre X.
            foreach (var surface in organizedSurfaces)
            {
                var bbox = surface.GetBoundingBox(true);
                double centerX = (bbox.Max.X + bbox.Min.X) / 2;
                if (centerX > maxCenterX)
                {
                    maxCenterX = centerX;
                }
            }
            
            // 重新定位所有曲面，确保中心对齐
            currentY = 0;
            // The running Y is reset and rebuilt from the same heights and spacing, so each copy
            // gets the Y it already has and offsetY works out to the first pass's placement.
            for (int i = 0; i < organizedSurfaces.Count; i++)
            {
                var surface = organizedSurfaces[i];
                var bbox = surface.GetBoundingBox(true);
                
                // 计算水平偏移量
                double offsetX = maxCenterX - (bbox.Max.X + bbox.Min.X) / 2;
                // This is zero for shapes already stacked; only offsetX actually moves them. For
                // example, centres at X = 0 and X = 10 both end at 10.
                double offsetY = currentY - bbox.Min.Y;
                
                Transform transform = Transform.Translation(offsetX, offsetY, 0);
                surface.Transform(transform);
                
                organizedSurfaces[i] = surface;
                // Height is taken from the box read before this move, which is the same height as
                // after it because the translation does not change size.
                currentY += (bbox.Max.Y - bbox.Min.Y) + ySpacing;
            }
            
            return organizedSurfaces;
        }
        
        protected override Bitmap Icon => SELTETEC.Properties.Resources.cyj_pb;
        
        public override Guid ComponentGuid => new Guid("AA51F1FA-F613-4086-995E-BCBDEEF729FC");
    }
}
