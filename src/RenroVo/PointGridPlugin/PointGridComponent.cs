/*
 * Builds a flat rectangular grid of points at the base point's height, as a Grasshopper component.
 * SolveInstance first requires a license. It then reads the six inputs in the order
 * RegisterInputParams declares them, rejects nonpositive counts and orders outside 0–3, and turns
 * the order into a sign for the X and Y steps. Points are produced row by row, each row running
 * across all columns, and are emitted as one list.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino;

namespace RenroVo.PointGridPlugin
{
    public class PointGridComponent : Grasshopper.Kernel.GH_Component
    {
        /// <summary>
        /// The base arguments are name, nickname, description, category and subcategory, which
        /// place the component on the Grasshopper toolbar.
        /// </summary>
        public PointGridComponent()
            : base("点阵列", "PointGrid", "以固定的顺序和行列阵列点", "DRARITRA", "穿云箭")
        {
        }

        protected override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Base Point", "B", "基准点（起始点）", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Rows", "R", "行数", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Columns", "C", "列数", GH_ParamAccess.item);
            pManager.AddNumberParameter("Row Spacing", "RS", "行间距", GH_ParamAccess.item);
            pManager.AddNumberParameter("Column Spacing", "CS", "列间距", GH_ParamAccess.item);
            // Only Order carries a default (0), so it is the one input that can stay unconnected
            // without stopping the solve.
            pManager.AddIntegerParameter("Order", "O", "顺序：0=从左到右上到下，1=从右到左上到下，2=从左到右下到上，3=从右到左下到上", GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "Points", "布置的点", GH_ParamAccess.list);
        }

        protected override void SolveInstance(Grasshopper.Kernel.IGH_DataAccess DA)
        {
            // The license is checked before any input is read, so an unlicensed call ends with one
            // error and no output.
            if (!QuateTia.GH_PluginLicenseManager.IsLicensed())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "插件未激活，请激活插件后使用。");
                return;
            }
            Point3d baseP = Point3d.Unset;
            int baseRows = 0;
            int baseCols = 0;
            int order = 0;
            double rowSpacing = 0;
            double colSpacing = 0;

            // Indices follow the registration order. A false return from GetData ends the solve
            // with no message and no output.
            if (!DA.GetData(0, ref baseP)) return;
            if (!DA.GetData(1, ref baseRows)) return;
            if (!DA.GetData(2, ref baseCols)) return;
            if (!DA.GetData(3, ref rowSpacing)) return;
            if (!DA.GetData(4, ref colSpacing)) return;
            if (!DA.GetData(5, ref order)) return;

            if (baseRows <= 0 || baseCols <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "行数和列数必须大于0");
                return;
            }

            if (order < 0 || order > 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "顺序参数必须在0-3之间");
                return;
            }

            List<Point3d> points = new List<Point3d>();

            // Orders 1 and 3 mirror columns to -X; orders 0 and 1 run rows top to bottom (-Y),
            // orders 2 and 3 bottom to top (+Y); the range check above guarantees no other values
            // reach here.
            int dirX = order == 1 || order == 3 ? -1 : 1;
            int dirY = order == 0 || order == 1 ? -1 : 1;

            // Points are added row-major. With base (0,0,0), 2 rows, 3 columns, column spacing 5,
            // row spacing 10 and order 0, they run (0,0), (5,0), (10,0), (0,-10), (5,-10),
            // (10,-10). Spacings are not checked, so a negative spacing reverses its axis again.
            for (int row = 0; row < baseRows; row++)
            {
                for (int col = 0; col < baseCols; col++)
                {
                    // Z is copied from the base point, so every point shares its height.
                    Point3d currentPoint = new Point3d(
                        baseP.X + col * colSpacing * dirX,
                        baseP.Y + row * rowSpacing * dirY,
                        baseP.Z
                    );

                    points.Add(currentPoint);
                }
            }

            DA.SetDataList(0, points);
        }

        protected override System.Drawing.Bitmap Icon => SELTETEC.Properties.Resources.draritra_zld;

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("AA51F1FE-F613-4286-995E-BCBDEEF729FC");
    }
}
