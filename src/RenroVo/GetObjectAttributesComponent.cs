/*
 * Takes a geometry and a distance tolerance and finds the object in the active Rhino document
 * whose bounding-box center is nearest the input's center, within that tolerance. It then outputs
 * that object's name, layer name, draw colour and material name. Matching uses only box centers,
 * so any object whose center lies close enough matches, whatever its shape. When
 * GH_PluginLicenseManager.IsLicensed returns false, the component posts an error and does nothing
 * else.
 */
using System;
using System.Linq;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using SELTETEC.Services;
using QuateTia;

namespace RenroVo
{
    public class GetObjectAttributesComponent : GH_Component
    {
        public GetObjectAttributesComponent()
            : base("获取对象属性", "属性获取", "提取 Rhino 对象的属性。", "CYJ", "穿云箭")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("几何体", "G", "查找对应 Rhino 对象的几何体", GH_ParamAccess.item);
            // The default of 10 applies when nothing is connected. The value is compared directly
            // with point distances, so it is in the document's model units.
            pManager.AddNumberParameter("匹配容差", "T", "匹配对象的容差（mm），默认10", GH_ParamAccess.item, 10.0); // 增加容差
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("名称", "N", "对象名称", GH_ParamAccess.item);
            pManager.AddTextParameter("图层", "L", "图层名称", GH_ParamAccess.item);
            pManager.AddColourParameter("颜色", "C", "显示颜色", GH_ParamAccess.item);
            pManager.AddTextParameter("材质", "M", "材质名称", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!GH_PluginLicenseManager.IsLicensed())
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "插件未激活，请激活插件后使用。");
                return;
            }
            // 1. 获取几何体输入
            GeometryBase inputGeom = null;
            double tolerance = 10.0;

            // Geometry is required. Without it the solve stops with an error and all outputs stay
            // empty.
            if (!DA.GetData(0, ref inputGeom))
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "未输入几何体!");
                return;
            }
            DA.GetData(1, ref tolerance);

            // 2. 获取 Rhino 活动文档
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            RhinoObject? matchedObj = null;

            // 3. 遍历 Rhino 文档中的所有对象，找到匹配的几何体
            Rhino.Geometry.BoundingBox inputBBox = inputGeom.GetBoundingBox(true);

            // 计算输入几何体的中心点
            Point3d inputCenter = inputBBox.Center;

            // Starting at MaxValue lets the first candidate under tolerance win. The strict < in
            // the test keeps the earlier object when two are equally close.
            double closestDist = double.MaxValue;
            foreach (var obj in doc.Objects)
            {
                // Objects without geometry have no bounding box to compare, so they are skipped.
                if (obj.Geometry == null)
                    continue;

                var objBBox = obj.Geometry.GetBoundingBox(true);
                Point3d objCenter = objBBox.Center;

                double dist = inputCenter.DistanceTo(objCenter);
                // Example: with tolerance 10, objects whose centers lie 3 and 12 from the input
                // center give the one at 3. An object at 12 is rejected even when it is the only
                // object.
                if (dist < closestDist && dist < tolerance)
                {
                    closestDist = dist;
                    matchedObj = obj;
                }
            }

            // 4. 如果没有找到匹配的对象，返回错误
            if (matchedObj == null)
            {
                // This is a warning, not an error, and every output is left unset.
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "未找到对应的 Rhino 对象!");
                return;
            }

            // 5. 获取对应的属性
            var attributes = matchedObj.Attributes;
            // DrawColor resolves the object's colour source (by layer, by object and so on) into
            // the colour the object is actually displayed with.
            var color = attributes.DrawColor(doc);  // 获取颜色属性
            // A negative MaterialIndex means no document material is assigned, and the fallback
            // text is output instead.
            string materialName = attributes.MaterialIndex >= 0 ? doc.Materials[attributes.MaterialIndex].Name : "无材质"; // 获取材质属性

            // 6. 输出属性
            DA.SetData(0, matchedObj.Name); // 名称
            // The layer name is looked up through the object's layer index in the document layer
            // table.
            DA.SetData(1, doc.Layers[matchedObj.Attributes.LayerIndex].Name); // 图层
            DA.SetData(2, color); // 颜色
            DA.SetData(3, materialName); // 材质
        }

        /// <summary>
        /// True only when both the Min corners and the Max corners lie within tolerance of each
        /// other. Example: corners 3 and 4 apart with tolerance 5 give true; 3 and 6 apart give
        /// false.
        /// </summary>
        private bool IsAlmostEqual(Rhino.Geometry.BoundingBox box1, Rhino.Geometry.BoundingBox box2, double tolerance)
        {
            // 判断两个包围盒是否接近（用于两个对象的包围盒匹配）
            return (box1.Min.DistanceTo(box2.Min) <= tolerance) && (box1.Max.DistanceTo(box2.Max) <= tolerance);
        }

        protected override System.Drawing.Bitmap Icon => SELTETEC.Properties.Resources.cyj_gjsx;

        public override Guid ComponentGuid => new Guid("0A6FC215-4EBA-4F49-B989-A5C235054884");
    }
}
