// Test helpers: solve a component as the host does, pass or reset the licence check by
// reflection (tests only), and find or close the dialogs a job opens.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using QuateTia;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RenroVo.Tests
{
    internal static class Host
    {
        /// <summary>
        /// Mono posts every WinForms continuation to the thread of the first synchronisation context
        /// made in the process, so that is a thread that lives and pumps for the whole run.
        /// </summary>
        static Host()
        {
            var ready = new ManualResetEventSlim();
            var t = new Thread(() => { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); ready.Set(); Application.Run(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
        }

        /// <summary>Puts each value on the input of that index (null leaves it empty; a list is a list), then solves.</summary>
        public static T Solve<T>(T c, params object[] inputs) where T : GH_Component
        {
            for (int i = 0; i < inputs.Length; i++)
            {
                var p = c.Params.Input[i];
                p.ClearData();
                if (inputs[i] == null) continue;
                var items = inputs[i] is IEnumerable e && !(inputs[i] is string) ? e.Cast<object>() : new[] { inputs[i] };
                foreach (var o in items) p.AddVolatileData(new GH_Path(0), 0, o);
            }
            c.ExpireSolution(true);
            return c;
        }

        /// <summary>Lays the component out and presses its canvas button (the strip at its bottom).</summary>
        public static void ClickButton(GH_Component c)
        {
            c.Attributes.PerformLayout();
            var b = c.Attributes.Bounds;
            c.Attributes.RespondToMouseUp(new Grasshopper.GUI.Canvas.GH_Canvas(),
                new Grasshopper.GUI.GH_CanvasMouseEvent(MouseButtons.Left, new System.Drawing.PointF(b.X + b.Width / 2, b.Bottom - 8)));
        }

        /// <summary>Paints the laid-out component on every canvas channel in Grasshopper's order; gives the colour near the button's left end.</summary>
        public static System.Drawing.Color ButtonColour(GH_Component c)
        {
            c.Attributes.PerformLayout();
            var b = c.Attributes.Bounds;
            using (var bmp = new System.Drawing.Bitmap((int)b.Right + 10, (int)b.Bottom + 10))
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                foreach (Grasshopper.GUI.Canvas.GH_CanvasChannel channel in Enum.GetValues(typeof(Grasshopper.GUI.Canvas.GH_CanvasChannel)))
                    c.Attributes.RenderToCanvas(new Grasshopper.GUI.Canvas.GH_Canvas(), g, channel);
                return bmp.GetPixel((int)b.X + 8, (int)b.Bottom - 12);
            }
        }

        public static List<object> Out(GH_Component c, int i) => c.Params.Output[i].VolatileData.AllData().ToList();
        public static List<string> Messages(GH_Component c, GH_RuntimeMessageLevel level) => c.RuntimeMessages(level).Select(m => m.Text).ToList();

        static void SetLicence(string field, object value) =>
            typeof(GH_PluginLicenseManager).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        /// <summary>Tests begin behind the licence check: this sets its private flags.</summary>
        public static void PassLicence() { SetLicence("_isInitialized", true); SetLicence("_isLicensed", true); }

        /// <summary>Back to a fresh start, so the next check asks the server again.</summary>
        public static void ResetLicence() { SetLicence("_isInitialized", false); SetLicence("_isLicensed", false); SetLicence("_initializationTask", null); }

        /// <summary>Waits for an open form that matches, runs the action on its thread, then closes it.</summary>
        public static Form Handle(Func<Form, bool> match, Action<Form> act = null, int ms = 15000)
        {
            for (int waited = 0; waited < ms; waited += 50)
            {
                var f = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
                if (f != null && f.IsHandleCreated && f.Visible)
                {
                    f.Invoke(new Action(() => { act?.Invoke(f); if (!f.IsDisposed && f.Visible) f.Close(); }));
                    return f;
                }
                Thread.Sleep(50);
            }
            return null;
        }

        public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    }
}
