/*
 * Renders a cut optimization panel off screen in four states and saves each state as a PNG
 * screenshot. Main creates the panel once and then drives it in order: an empty result, a
 * range-mode result, a manual pick of the 7000 mm candidate through reflection, and a fixed-length
 * result. Each step is followed by DoEvents and a capture through Shot. RangeData and FixedData
 * return hand-written sample figures rather than computed ones. Any exception ends the run and its
 * whole inner-exception chain is written to _err.txt.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using RenroVo;

internal static class Harness
{
    /// <summary>
    /// Draws the whole form at its current size into a 32-bit ARGB bitmap and writes it as PNG. The
    /// relative path resolves against the working directory, and the bitmap is disposed once it is
    /// saved.
    /// </summary>
    static void Shot(Form f, string path)
    {
        using (var bmp = new Bitmap(f.Width, f.Height, PixelFormat.Format32bppArgb))
        {
            f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
            bmp.Save(path, ImageFormat.Png);
        }
        Console.WriteLine("saved " + path);
    }

    [STAThread]
    static void Main()
    {
        try
        {
            var p = new CutOptimizationPanel(null);
            p.StartPosition = FormStartPosition.Manual;
            // Showing the form at a far negative position creates and lays out a real window
            // without it appearing where a user would see it.
            p.Location = new Point(-30000, -30000);
            p.Show();

            // ① 空状态
            p.UpdateResult(null);
            // Pumps queued window messages, so that the layout and painting caused by the update
            // run before the snapshot is taken.
            Application.DoEvents();
            Shot(p, "empty.png");

            // ② 范围模式（列表 + 组合）
            p.UpdateResult(RangeData());
            Application.DoEvents();
            Shot(p, "range.png");

            // ③ 同一范围，手动选一档（反射调 PickCandidate）
            p.GetType().GetMethod("PickCandidate",
                BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(p, new object[] { 7000.0 });
            // The reflection call above finds PickCandidate by name as a non-public instance
            // method. If the method is absent, GetMethod returns null and Invoke throws.
            // Exceptions raised inside the method arrive wrapped in TargetInvocationException. The
            // boxed 7000.0 matches a row length in RangeData.
            Application.DoEvents();
            Shot(p, "range_sel7000.png");

            // ④ 定长模式（原"全部组合"区域）
            p.UpdateResult(FixedData());
            Application.DoEvents();
            Shot(p, "fixed.png");

            p.Close();
            Console.WriteLine("OK");
        }
        catch (Exception ex)
        {
            var sb = new System.Text.StringBuilder();
            // Walks the InnerException chain so that wrapped failures, such as those from the
            // reflective call, also record their real cause.
            for (var e = ex; e != null; e = e.InnerException)
                sb.AppendLine(e.GetType().FullName + ": " + e.Message + " @ " + e.StackTrace);
            File.WriteAllText("_err.txt", sb.ToString());
            Console.WriteLine("FAIL -> _err.txt");
        }
    }

    /// <summary>
    /// Range-mode sample with six comparison rows, from 10000 mm down to 5500 mm. Only the 10000 mm
    /// row is marked Best, and its figures are repeated at the top level. In that row the combo
    /// counts 3 + 2 add up to its 5 bars.
    /// </summary>
    static CutPanelData RangeData()
    {
        var combos = new List<CutComboInfo>
        {
            new CutComboInfo { Pieces = new List<double>{2400,2300,2200,2100,900},
                Remaining = 45, BarUtilization = 99.0, Count = 3 },
            new CutComboInfo { Pieces = new List<double>{2400,2300,2200,1500,1200},
                Remaining = 145, BarUtilization = 97.0, Count = 2 },
        };
        var coarse = new List<CutComboInfo>
        {
            new CutComboInfo { Pieces = new List<double>{2400,2300,2200},
                Remaining = 45, BarUtilization = 99.0, Count = 5 },
            new CutComboInfo { Pieces = new List<double>{1500,1200,1200,900},
                Remaining = 145, BarUtilization = 71.3, Count = 2 },
        };
        var rows = new List<CutComparisonInfo>
        {
            new CutComparisonInfo { Length=10000, Utilization=98.2, Bars=5,
                Best=true,  TotalWasteMm=890, Combos=combos,
                SummaryText="所需材料总数: 5根, 总利用率: 98.20%\n切割组合:\n..." },
            new CutComparisonInfo { Length=9500,  Utilization=96.4, Bars=5,
                Best=false, TotalWasteMm=1700, Combos=coarse, SummaryText="..." },
            new CutComparisonInfo { Length=7000,  Utilization=92.1, Bars=7,
                Best=false, TotalWasteMm=3940, Combos=coarse, SummaryText="..." },
            new CutComparisonInfo { Length=6500,  Utilization=88.0, Bars=8,
                Best=false, TotalWasteMm=6240, Combos=coarse, SummaryText="..." },
            new CutComparisonInfo { Length=6000,  Utilization=80.5, Bars=9,
                Best=false, TotalWasteMm=10575, Combos=coarse, SummaryText="..." },
            new CutComparisonInfo { Length=5500,  Utilization=74.2, Bars=10,
                Best=false, TotalWasteMm=14180, Combos=coarse, SummaryText="..." },
        };
        return new CutPanelData
        {
            RangeMode = true,
            StockLength = 10000,
            AvgUtilization = 98.2,
            Bars = 5,
            TotalWasteMm = 890,
            Combos = combos,
            Comparison = rows,
            SummaryText = "优选原料长度: 10000 mm\n所需材料总数: 5根, 总利用率: 98.20%\n切割组合:\n...",
        };
    }

    /// <summary>
    /// Fixed-length sample with one comparison row that repeats the top-level 6000 mm figures and
    /// shares the same combos list. The counts 4 + 2 + 2 give the 8 bars. The first combo uses 3200
    /// + 2100 = 5300 of 6000 mm, which is its 88.3%.
    /// </summary>
    static CutPanelData FixedData()
    {
        var combos = new List<CutComboInfo>
        {
            new CutComboInfo { Pieces = new List<double>{3200,2100},
                Remaining = 695, BarUtilization = 88.3, Count = 4 },
            new CutComboInfo { Pieces = new List<double>{2100,1550,1550,690},
                Remaining = 95, BarUtilization = 98.3, Count = 2 },
            new CutComboInfo { Pieces = new List<double>{1550,1550,1550,690,610},
                Remaining = 45, BarUtilization = 99.1, Count = 2 },
        };
        return new CutPanelData
        {
            RangeMode = false, StockLength = 6000, AvgUtilization = 92.4,
            Bars = 8, TotalWasteMm = 4860,
            Combos = combos,
            Comparison = new List<CutComparisonInfo> {
                new CutComparisonInfo { Length=6000, Utilization=92.4, Bars=8,
                    Best=true, TotalWasteMm=4860, Combos=combos,
                    SummaryText="所需材料总数: 8根, 总利用率: 92.40%" }
            },
            SummaryText = "所需材料总数: 8根, 总利用率: 92.40%"
        };
    }
}
