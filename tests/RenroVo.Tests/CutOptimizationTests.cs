/*
 * Drives the cut optimisation component through Host: each solve passes the licence flags, fills
 * inputs in order (stock length, saw loss, cut lengths, counts and, for range mode, minimum,
 * maximum and step) and reads outputs by index. Tests cover fixed and range results, input errors,
 * the canvas button and result panel, and a separate process that renders panel images.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Xunit;

namespace RenroVo.Tests
{
    public class CutOptimizationTests
    {
        static CutOptimization Solve(params object[] inputs) { Host.PassLicence(); return Host.Solve(new CutOptimization(), inputs); }
        /// <summary>
        /// Single fails unless exactly one error was raised.
        /// </summary>
        static string Error(GH_Component c) => Host.Messages(c, GH_RuntimeMessageLevel.Error).Single();

        [Fact]
        public void FixedModeFillsBarsLongestFirstWithSawLoss()
        {
            // Each piece uses its length plus 5 mm saw loss: two 2500 pieces take 5010 of 6000,
            // leaving 990; three 1000 pieces take 3015, leaving 2985. Utilisation counts saw loss
            // as used: (8000 + 5 × 5) / 12000 = 66.875 %, shown as 66.88.
            var c = Solve(6000.0, 5.0, new[] { 2500.0, 1000.0 }, new[] { 2, 3 });
            Assert.Equal(2, Host.Out(c, 0).Single());
            Assert.Equal(8025.0 / 12000 * 100, (double)Host.Out(c, 1).Single(), 9);
            Assert.Equal(new object[] { "2500 mm + 2500 mm | 剩余: 990 mm × 1支", "1000 mm + 1000 mm + 1000 mm | 剩余: 2985 mm × 1支" }, Host.Out(c, 2));
            Assert.StartsWith("所需材料总数: 2根, 总利用率: 66.88%", (string)Host.Out(c, 3).Single());
            Assert.Equal(6000.0, Host.Out(c, 4).Single());
            Assert.Equal(new object[] { "6000mm | 利用率 66.88% | 2根" }, Host.Out(c, 5));
        }

        [Fact]
        public void IdenticalBarsMergeIntoOneComboWithACount()
        {
            // Two identical bars appear as one line with a count.
            var c = Solve(6000.0, 5.0, new[] { 2500.0 }, new[] { 4 });
            Assert.Equal(new object[] { "2500 mm + 2500 mm | 剩余: 990 mm × 2支" }, Host.Out(c, 2));
        }

        [Fact]
        public void RangeModeRanksCandidatesAndPicksTheBest()
        {
            // 5000 to 7000 in steps of 500 gives five candidates; each row of output 5 is parsed
            // back into length, utilisation and bar count.
            var c = Solve(6000.0, 5.0, new[] { 3200.0, 2100.0, 1550.0, 690.0, 610.0 }, new[] { 4, 6, 8, 4, 2 }, 5000.0, 7000.0, 500.0);
            var rows = Host.Out(c, 5).Cast<string>().Select(l => l.Split('|').Select(p => p.Trim()).ToArray())
                .Select(p => (L: double.Parse(p[0].Replace("mm", "")), U: double.Parse(p[1].Replace("利用率", "").Replace("%", "")), B: int.Parse(p[2].Replace("根", "")))).ToList();
            Assert.Equal(new[] { 5000.0, 5500, 6000, 6500, 7000 }, rows.Select(r => r.L).OrderBy(l => l));
            // Rows must already be ordered by utilisation descending, then fewer bars, then
            // shorter length; the first row feeds outputs 4, 0 and 3.
            var expected = rows.OrderByDescending(r => r.U).ThenBy(r => r.B).ThenBy(r => r.L).ToList();
            Assert.Equal(expected, rows);
            Assert.Equal(rows[0].L, Host.Out(c, 4).Single());
            Assert.Equal(rows[0].B, Host.Out(c, 0).Single());
            Assert.StartsWith($"优选原料长度: {rows[0].L} mm\n", (string)Host.Out(c, 3).Single());

            // Reversed limits are swapped with a warning and give the same rows.
            var swapped = Solve(6000.0, 5.0, new[] { 3200.0, 2100.0, 1550.0, 690.0, 610.0 }, new[] { 4, 6, 8, 4, 2 }, 7000.0, 5000.0, 500.0);
            Assert.Contains("最大长度小于最小长度，已自动交换。", Host.Messages(swapped, GH_RuntimeMessageLevel.Warning));
            Assert.Equal(Host.Out(c, 5), Host.Out(swapped, 5));
        }

        [Fact]
        public void InputErrorsStopTheSolve()
        {
            Assert.Equal("切割长度和数量的输入项目数不对应，请检查输入。", Error(Solve(6000.0, 5.0, new[] { 100.0, 200.0 }, new[] { 1 })));
            Assert.Equal("步长必须大于 0。", Error(Solve(6000.0, 5.0, new[] { 100.0 }, new[] { 1 }, 0.0, 7000.0, 0.0)));
            // (3000 − 1000) / 10 + 1 = 201 candidates, one over the limit.
            Assert.Equal("候选长度达 201 个（超过 200 上限），请增大步长或缩小范围。", Error(Solve(6000.0, 5.0, new[] { 100.0 }, new[] { 1 }, 1000.0, 3000.0, 10.0)));
            Assert.Equal("切割长度 7000 mm 超过了标准长度 6000 mm。", Error(Solve(6000.0, 5.0, new[] { 7000.0 }, new[] { 1 })));
            // 5998 fits under 6000 only without saw loss; with it the piece needs 6003, which
            // gives a different message from the case above.
            Assert.Equal("切割长度超过标准长度，无法套裁。", Error(Solve(6000.0, 5.0, new[] { 5998.0 }, new[] { 1 })));
            Assert.StartsWith("所有候选长度都无法容纳最大切割长度 5000 mm", Error(Solve(6000.0, 5.0, new[] { 5000.0 }, new[] { 1 }, 3000.0, 4000.0, 500.0)));
        }

        [Fact]
        public void OnlyTheButtonRecomputesAndThePanelShowsTheLastResult()
        {
            var c = Solve(6000.0, 5.0, new[] { 2500.0 }, new[] { 2 });
            Assert.Equal(1, Host.Out(c, 0).Single());
            // A later solve with changed counts only clears outputs and leaves a remark until the
            // button is pressed.
            Host.Solve(c, 6000.0, 5.0, new[] { 2500.0 }, new[] { 4 });
            Assert.Empty(Host.Out(c, 0));
            Assert.Equal(new[] { "等待计算：点击组件上的「计 算」按钮开始求解。" }, Host.Messages(c, GH_RuntimeMessageLevel.Remark));

            Assert.Equal(Color.FromArgb(60, 110, 190), Host.ButtonColour(c));
            Host.ClickButton(c);
            var b = c.Attributes.Bounds;
            var canvas = new GH_Canvas();
            // The button computes from the current inputs: four 2500 pieces, two bars.
            Assert.Equal(2, Host.Out(c, 0).Single());

            c.Attributes.RespondToMouseDoubleClick(canvas, new GH_CanvasMouseEvent(MouseButtons.Left, new PointF(b.X + 5, b.Y + 5)));
            var panel = Application.OpenForms.OfType<CutOptimizationPanel>().Single();
            // The panel's data sits in a private field, read by reflection to check it matches the
            // last result.
            var data = (CutPanelData)typeof(CutOptimizationPanel).GetField("_data", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
            Assert.Equal(2, data.Bars);
            Assert.Equal(Host.Out(c, 3).Single(), data.SummaryText);
            panel.Close();

            var menu = new ToolStripDropDown();
            c.AppendMenuItems(menu);
            menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "显示结果面板").PerformClick();
            Application.OpenForms.OfType<CutOptimizationPanel>().Single().Close();
        }

        [Fact]
        public void HarnessWritesTheFourPanelStates()
        {
            // The harness is run under mono in a new temporary directory, where it writes its
            // images.
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../harness/bin/Debug/net48/Harness.exe"));
            string dir = Path.Combine(Path.GetTempPath(), "harness-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\"") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
            // Reading output to its end before waiting keeps the child from stalling on a full
            // pipe.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.EndsWith("OK", output.Trim());
            // Each of the four panel states must be an image taller than 100 pixels.
            foreach (string png in new[] { "empty.png", "range.png", "range_sel7000.png", "fixed.png" })
                using (var img = Image.FromFile(Path.Combine(dir, png))) Assert.True(img.Height > 100);
            Directory.Delete(dir, true);
        }
    }
}
