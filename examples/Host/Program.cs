// The host's part: loads the plug-in the way Grasshopper does (priority loaders first, then every
// component), and solves one component with inputs from the command line.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var plugin = typeof(QuateTia.GH_PluginStartup).Assembly;
        if (args.Length > 0 && args[0] == "login")
        {
            Application.Run(new LoginForm());
            return 0;
        }

        Rhino.RhinoDoc.ActiveDoc = new Rhino.RhinoDoc();
        var types = plugin.GetTypes().Where(t => !t.IsAbstract).ToList();
        foreach (var t in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
            Console.WriteLine($"priority load {t.Name}: {((GH_AssemblyPriority)Activator.CreateInstance(t)).PriorityLoad()}");
        foreach (var t in types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)))
            Console.WriteLine("plug-in: " + ((GH_AssemblyInfo)Activator.CreateInstance(t)).Name);
        var components = types.Where(t => typeof(GH_Component).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
            .Select(t => (GH_Component)Activator.CreateInstance(t)).ToList();
        Console.WriteLine($"{components.Count} components");
        foreach (var c in components)
            Console.WriteLine($"  {c.NickName,-20} {c.Name}  [{c.Category} > {c.SubCategory}]");
        if (args.Length == 0) { Environment.Exit(0); }

        var comp = components.FirstOrDefault(c => c.NickName == args[0] || c.Name == args[0]);
        if (comp == null) { Console.WriteLine("no component " + args[0]); Environment.Exit(2); }
        string menu = null; bool click = false;
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--click") { click = true; continue; }
            if (args[i] == "--menu") { menu = args[++i]; continue; }
            int eq = args[i].IndexOf('=');
            string key = args[i].Substring(0, eq);
            var param = key.StartsWith("#") ? comp.Params.Input[int.Parse(key.Substring(1))]
                : comp.Params.Input.First(p => p.NickName == key || p.Name == key);
            param.ClearData();
            foreach (string item in args[i].Substring(eq + 1).Split(';'))
                param.AddVolatileData(new GH_Path(0), 0, Parse(item));
        }

        comp.ExpireSolution(true);
        if (click)
        {
            comp.Attributes.PerformLayout();
            var b = comp.Attributes.Bounds;
            comp.Attributes.RespondToMouseUp(new GH_Canvas(), new GH_CanvasMouseEvent(MouseButtons.Left, new PointF(b.X + b.Width / 2, b.Bottom - 8)));
        }
        if (menu != null)
        {
            var dropDown = new ToolStripDropDown();
            comp.AppendMenuItems(dropDown);
            dropDown.Items.OfType<ToolStripMenuItem>().First(m => m.Text == menu).PerformClick();
        }
        // A job that runs in the background (sheet nesting) solves again when it is done.
        while ((comp.Message ?? "").StartsWith("排样中") || (comp.Message ?? "").StartsWith("整理结果"))
            System.Threading.Thread.Sleep(50);
        Print(comp);
        Environment.Exit(0);
        return 0;
    }

    private static object Parse(string s)
    {
        var inv = CultureInfo.InvariantCulture;
        string[] xyz = s.Split(',');
        if (xyz.Length == 3 && xyz.All(v => double.TryParse(v, NumberStyles.Float, inv, out _)))
            return new Point3d(double.Parse(xyz[0], inv), double.Parse(xyz[1], inv), double.Parse(xyz[2], inv));
        if (int.TryParse(s, NumberStyles.Integer, inv, out int i)) return i;
        if (double.TryParse(s, NumberStyles.Float, inv, out double d)) return d;
        if (bool.TryParse(s, out bool b)) return b;
        return s;
    }

    private static void Print(GH_Component comp)
    {
        foreach (var p in comp.Params.Output)
        {
            Console.WriteLine($"{p.Name} ({p.NickName}):");
            foreach (var path in p.VolatileData.Paths)
                foreach (var v in p.VolatileData.Branch(path))
                    Console.WriteLine($"  {path} {v}");
        }
        foreach (var m in comp.AllRuntimeMessages) Console.WriteLine(m);
        if (!string.IsNullOrEmpty(comp.Message)) Console.WriteLine("Message: " + comp.Message);
    }
}
