using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Rhino.Runtime;
using Rhino.Geometry;

namespace RenroVo { internal class GH_Param { } }
