// Stand-in for Grasshopper (Rhino's visual programming host): a plain host for components.
// Not Grasshopper: it registers parameters, holds their data, solves, and serves the canvas calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;

namespace Grasshopper
{
    public static class Instances
    {
        /// <summary>Null unless the host sets one.</summary>
        public static GH_Canvas ActiveCanvas { get; set; }
    }

    public class DataTree<T> : IGH_DataTree
    {
        readonly List<GH_Path> paths = new List<GH_Path>();
        readonly Dictionary<GH_Path, List<T>> branches = new Dictionary<GH_Path, List<T>>();
        public void Add(T data, GH_Path path)
        {
            if (!branches.TryGetValue(path, out var b)) { branches[path] = b = new List<T>(); paths.Add(path); }
            b.Add(data);
        }
        public IList<GH_Path> Paths => paths;
        public List<T> Branch(GH_Path path) => branches.TryGetValue(path, out var b) ? b : null;
        public IEnumerable<T> AllData() => paths.SelectMany(p => branches[p]);
        public int DataCount => branches.Values.Sum(b => b.Count);
        IList IGH_DataTree.Branch(GH_Path path) => Branch(path);
    }
}

namespace Grasshopper.Kernel.Data
{
    public interface IGH_DataTree
    {
        IList<GH_Path> Paths { get; }
        IList Branch(GH_Path path);
    }

    public class GH_Path : IEquatable<GH_Path>
    {
        public GH_Path(params int[] indices) { Indices = indices; }
        public int[] Indices { get; }
        public bool Equals(GH_Path other) => other != null && Indices.SequenceEqual(other.Indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }
}

namespace Grasshopper.Kernel.Types
{
    /// <summary>Grasshopper's wrapper interface for data; the plug-in only imports the namespace.</summary>
    public interface IGH_Goo { }
}

namespace Grasshopper.Kernel.Special
{
    /// <summary>A canvas group in Grasshopper; the plug-in only imports the namespace.</summary>
    public class GH_Group { }
}

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item = 0, list = 1, tree = 2 }
    public enum GH_RuntimeMessageLevel { Blank = 0, Remark = 1, Warning = 10, Error = 20 }
    public enum GH_LoadingInstruction { Proceed = 0, Abort = 1 }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => "";
        public virtual Bitmap Icon => null;
        public virtual Guid Id => Guid.Empty;
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public interface IGH_Param
    {
        string Name { get; }
        string NickName { get; }
        GH_ParamAccess Access { get; }
        bool Optional { get; set; }
        /// <summary>The data the parameter holds: inputs set by the host, outputs by the solve.</summary>
        DataTree<object> VolatileData { get; }
        void AddVolatileData(GH_Path path, int index, object data);
        void ClearData();
    }

    public class GH_Param : IGH_Param
    {
        internal GH_Param(string name, string nickname, string description, GH_ParamAccess access, object @default, bool hasDefault)
        { Name = name; NickName = nickname; Description = description; Access = access; Default = @default; HasDefault = hasDefault; }
        public string Name { get; }
        public string NickName { get; }
        public string Description { get; }
        public GH_ParamAccess Access { get; }
        public bool Optional { get; set; }
        internal object Default; internal bool HasDefault;
        public DataTree<object> VolatileData { get; private set; } = new DataTree<object>();
        public void AddVolatileData(GH_Path path, int index, object data) => VolatileData.Add(data, path);
        public void ClearData() => VolatileData = new DataTree<object>();
        /// <summary>The items a solve reads: the data set on it, else its default.</summary>
        internal List<object> Items => VolatileData.DataCount > 0 ? VolatileData.AllData().ToList()
            : HasDefault ? new List<object> { Default } : new List<object>();
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public class GH_RuntimeMessage
    {
        public GH_RuntimeMessage(GH_RuntimeMessageLevel level, string text) { Level = level; Text = text; }
        public GH_RuntimeMessageLevel Level { get; }
        public string Text { get; }
        public override string ToString() => Level + ": " + Text;
    }

    public interface IGH_Attributes
    {
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        void PerformLayout();
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e);
        void RenderToCanvas(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel);
    }

    public interface IGH_Component
    {
        string Name { get; }
        GH_ComponentParamServer Params { get; }
    }

    public abstract class GH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        { Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory; }
        public string Name { get; }
        public string NickName { get; }
        public string Description { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public abstract Guid ComponentGuid { get; }
        protected virtual Bitmap Icon => null;
        public IGH_Attributes Attributes { get { if (m_attributes == null) CreateAttributes(); return m_attributes; } }
        public virtual void CreateAttributes() { }
        public virtual void ExpireSolution(bool recompute) { }
        /// <summary>Asks the canvas to redraw, when there is one.</summary>
        public void OnDisplayExpired(bool redraw) { Instances.ActiveCanvas?.Invalidate(); }

        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click) => Menu_AppendItem(menu, text, click, true);
        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click, bool enabled) => Menu_AppendItem(menu, text, click, enabled, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }
        public static ToolStripSeparator Menu_AppendSeparator(ToolStripDropDown menu)
        {
            var s = new ToolStripSeparator();
            menu.Items.Add(s);
            return s;
        }
    }

    public abstract class GH_Component : GH_DocumentObject, IGH_Component
    {
        readonly List<GH_RuntimeMessage> messages = new List<GH_RuntimeMessage>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public string Message { get; set; }
        public IList<GH_RuntimeMessage> RuntimeMessages(GH_RuntimeMessageLevel level) => messages.Where(m => m.Level == level).ToList();
        public IList<GH_RuntimeMessage> AllRuntimeMessages => messages.ToList();
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => messages.Add(new GH_RuntimeMessage(level, text));
        public void ClearRuntimeMessages() => messages.Clear();

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        public override void CreateAttributes() { m_attributes = new GH_ComponentAttributes(this); }

        /// <summary>Fills a context menu as the canvas does on a right click.</summary>
        public void AppendMenuItems(ToolStripDropDown menu) => AppendAdditionalComponentMenuItems(menu);

        /// <summary>Solves at once: clears outputs and messages, then Before, one SolveInstance, After.</summary>
        public override void ExpireSolution(bool recompute)
        {
            if (!recompute) return;
            foreach (var p in Params.Output) p.ClearData();
            ClearRuntimeMessages();
            BeforeSolveInstance();
            try { SolveInstance(new GH_DataAccess(this)); }
            catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, (ex.InnerException ?? ex).Message); }
            AfterSolveInstance();
        }

        public class GH_InputParamManager
        {
            readonly GH_Component owner;
            internal GH_InputParamManager(GH_Component owner) { this.owner = owner; }
            public IGH_Param this[int index] => owner.Params.Input[index];
            int Add(string n, string nn, string d, GH_ParamAccess a, object def = null, bool hasDef = false)
            { owner.Params.Input.Add(new GH_Param(n, nn, d, a, def, hasDef)); return owner.Params.Input.Count - 1; }
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(name, nickname, description, access, @default, true);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(name, nickname, description, access, @default, true);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(name, nickname, description, access, @default, true);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default) => Add(name, nickname, description, access, @default, true);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
        }

        public class GH_OutputParamManager
        {
            readonly GH_Component owner;
            internal GH_OutputParamManager(GH_Component owner) { this.owner = owner; }
            int Add(string n, string nn, string d, GH_ParamAccess a) { owner.Params.Output.Add(new GH_Param(n, nn, d, a, null, false)); return owner.Params.Output.Count - 1; }
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access);
        }
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_DataTree tree);
    }

    /// <summary>One iteration's access to a component's inputs and outputs.</summary>
    internal class GH_DataAccess : IGH_DataAccess
    {
        readonly GH_Component c;
        internal GH_DataAccess(GH_Component component) { c = component; }
        GH_Param In(int i) => (GH_Param)c.Params.Input[i];

        public bool GetData<T>(int index, ref T destination)
        {
            var items = In(index).Items;
            if (items.Count == 0 || !TryConvert(items[0], out T v)) return false;
            destination = v;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var items = In(index).Items;
            if (items.Count == 0) return false;
            foreach (var o in items) if (TryConvert(o, out T v)) list.Add(v);
            return true;
        }

        /// <summary>Converts as Grasshopper's parameters do: numbers between kinds, text from anything, a one-face brep to a surface.</summary>
        internal static bool TryConvert<T>(object o, out T value)
        {
            value = default;
            if (o == null) return false;
            if (o is T t) { value = t; return true; }
            var type = typeof(T);
            try
            {
                if (type == typeof(string)) { value = (T)(object)Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture); return true; }
                if (type == typeof(int) && o is double d) { value = (T)(object)(int)Math.Round(d); return true; }
                if ((type == typeof(double) || type == typeof(int) || type == typeof(bool)) && (o is IConvertible))
                { value = (T)Convert.ChangeType(o, type, System.Globalization.CultureInfo.InvariantCulture); return true; }
                if (type == typeof(Surface) && o is Brep b && b.Faces.Count == 1) { value = (T)(object)b.Faces[0]; return true; }
                if (type == typeof(Brep) && o is Surface s) { value = (T)(object)s.ToBrep(); return true; }
            }
            catch (FormatException) { }
            catch (InvalidCastException) { }
            return false;
        }

        IGH_Param Out(int i) => c.Params.Output[i];
        public bool SetData(int paramIndex, object data) { Out(paramIndex).AddVolatileData(new GH_Path(0), 0, data); return true; }
        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            foreach (var o in data) Out(paramIndex).AddVolatileData(new GH_Path(0), 0, o);
            return true;
        }
        public bool SetDataTree(int paramIndex, IGH_DataTree tree)
        {
            foreach (var p in tree.Paths) foreach (var o in tree.Branch(p)) Out(paramIndex).AddVolatileData(p, 0, o);
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public class GH_ComponentAttributes : IGH_Attributes
    {
        public GH_ComponentAttributes(IGH_Component component) { Owner = component; }
        public IGH_Component Owner { get; }
        public RectangleF Bounds { get; set; }
        public PointF Pivot { get; set; }
        public void PerformLayout() => Layout();
        /// <summary>A box at the pivot, 20 units a parameter high.</summary>
        protected virtual void Layout()
        {
            int rows = Math.Max(1, Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count));
            Bounds = new RectangleF(Pivot.X, Pivot.Y, 120, 20 * rows);
        }
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public void RenderToCanvas(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) => Render(canvas, graphics, channel);
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects) return;
            using (var b = new SolidBrush(Color.FromArgb(200, 200, 200))) graphics.FillRectangle(b, Bounds);
            graphics.DrawRectangle(Pens.Black, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
        }
    }
}

namespace Grasshopper.GUI
{
    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(MouseButtons button, PointF canvasLocation) { Button = button; CanvasLocation = canvasLocation; }
        public MouseButtons Button { get; }
        public PointF CanvasLocation { get; }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public class GH_Canvas : Control { }
    public enum GH_ObjectResponse { Ignore = 0, Capture = 1, Release = 2, Handled = 3 }
    public enum GH_CanvasChannel { Groups = 0, Wires = 10, Objects = 20, Overlay = 30 }
}
