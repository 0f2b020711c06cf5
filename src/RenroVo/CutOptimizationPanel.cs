using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RenroVo
{
    /// <summary>
    /// The cut-optimisation result window. It paints everything itself (OnPaint), with no child
    /// controls, so that DrawToBitmap captures it under Mono too.
    /// </summary>
    public class CutOptimizationPanel : Form
    {
        private const int Pad = 16, RowH = 24, BarH = 26, Width0 = 780;
        private CutPanelData _data;
        private int _picked = -1;
        private readonly List<RectangleF> _rowRects = new List<RectangleF>();
        private readonly Font _font = new Font(FontFamily.GenericSansSerif, 9f);
        private readonly Font _bold = new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Bold);

        public CutOptimizationPanel(CutOptimization owner)
        {
            Text = "线材套裁 - 结果面板";
            BackColor = Color.White;
            DoubleBuffered = true;
            ClientSize = new Size(Width0, 200);
        }

        /// <summary>Shows a result; null shows the empty state. The best row is picked again.</summary>
        public void UpdateResult(CutPanelData data)
        {
            _data = data;
            _picked = data?.Comparison?.FindIndex(c => c.Best) ?? -1;
            Relayout();
        }

        /// <summary>Picks the comparison row of the given length (a click on a row does the same).</summary>
        private void PickCandidate(double length)
        {
            if (_data?.Comparison == null) return;
            int i = _data.Comparison.FindIndex(c => Math.Abs(c.Length - length) < 1e-6);
            if (i < 0) return;
            _picked = i;
            Relayout();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int i = _rowRects.FindIndex(r => r.Contains(e.Location));
            if (i >= 0 && _data != null) PickCandidate(_data.Comparison[i].Length);
        }

        /// <summary>The picked comparison row in range mode; null otherwise.</summary>
        private CutComparisonInfo Picked => _data != null && _data.RangeMode && _picked >= 0 ? _data.Comparison[_picked] : null;

        private List<CutComboInfo> ShownCombos =>
            _data == null ? new List<CutComboInfo>()
            : (Picked != null ? Picked.Combos : _data.Combos) ?? new List<CutComboInfo>();

        private string ShownSummary => _data == null ? "" : Picked != null ? Picked.SummaryText : _data.SummaryText;

        private void Relayout()
        {
            using (var g = CreateGraphics())
            {
                int h = Paint(g, measureOnly: true);
                ClientSize = new Size(Width0, Math.Max(200, h));
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Paint(e.Graphics, measureOnly: false);
        }

        /// <summary>Paints the content (or only measures it) and returns the height it takes.</summary>
        private int Paint(Graphics g, bool measureOnly)
        {
            float y = Pad;
            void Line(string text, Font font, Brush brush)
            {
                if (!measureOnly) g.DrawString(text, font, brush, Pad, y);
                y += font.GetHeight(g) + 4;
            }

            if (_data == null)
            {
                Line("暂无结果", _bold, Brushes.Black);
                Line("尚未计算：点击组件上的「计 算」按钮求解后，结果会显示在这里。", _font, Brushes.Gray);
                return (int)y + Pad;
            }

            Line(_data.RangeMode ? "范围优选模式" : "固定长度模式", _bold, Brushes.Black);
            Line($"原料长度: {_data.StockLength:0.###} mm    利用率: {_data.AvgUtilization:F2}%    根数: {_data.Bars}    总余料: {_data.TotalWasteMm:0.###} mm", _font, Brushes.Black);
            y += 6;

            _rowRects.Clear();
            if (_data.RangeMode)
            {
                Line("方案对比（点击一行查看其切割组合）", _bold, Brushes.Black);
                if (!measureOnly) DrawColumns(g, new[] { "长度 (mm)", "利用率", "根数", "余料 (mm)", "" }, _font, Brushes.DimGray, y);
                y += RowH;
                for (int i = 0; i < _data.Comparison.Count; i++)
                {
                    var c = _data.Comparison[i];
                    var rect = new RectangleF(Pad, y, Width0 - 2 * Pad, RowH);
                    _rowRects.Add(rect);
                    if (!measureOnly)
                    {
                        if (i == _picked) g.FillRectangle(Brushes.LightSteelBlue, rect);
                        g.DrawRectangle(Pens.Gainsboro, rect.X, rect.Y, rect.Width, rect.Height);
                        DrawColumns(g, new[] { $"{c.Length:0.###}", $"{c.Utilization:F1}%", $"{c.Bars}根", $"{c.TotalWasteMm:0.###}", c.Best ? "★ 最优" : "" },
                            c.Best ? _bold : _font, Brushes.Black, rect.Y + 4);
                    }
                    y += RowH;
                }
                y += 8;
            }

            var combos = ShownCombos;
            double stock = Picked?.Length ?? _data.StockLength;
            Line(Picked != null ? $"切割组合（{stock:0.###} mm）" : "切割组合", _bold, Brushes.Black);
            float barW = Width0 - 2 * Pad - 200;
            foreach (var combo in combos)
            {
                if (!measureOnly) DrawCombo(g, combo, stock, new RectangleF(Pad, y, barW, BarH));
                y += BarH + 6;
            }

            y += 6;
            foreach (string s in (ShownSummary ?? "").Split('\n'))
                Line(s, _font, Brushes.DimGray);
            return (int)y + Pad;
        }

        private static void DrawColumns(Graphics g, string[] cells, Font font, Brush brush, float y)
        {
            for (int i = 0; i < cells.Length; i++) g.DrawString(cells[i], font, brush, Pad + 4 + 130 * i, y);
        }

        /// <summary>A bar whose pieces and remainder are proportional to the stock length.</summary>
        private void DrawCombo(Graphics g, CutComboInfo combo, double stock, RectangleF bar)
        {
            float x = bar.X;
            var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            foreach (double piece in combo.Pieces)
            {
                float w = (float)(bar.Width * piece / stock);
                var r = new RectangleF(x, bar.Y, w, bar.Height);
                g.FillRectangle(Brushes.SteelBlue, r);
                g.DrawRectangle(Pens.White, r.X, r.Y, r.Width, r.Height);
                g.DrawString(piece.ToString("0.###"), _font, Brushes.White, r, fmt);
                x += w;
            }
            float rw = (float)(bar.Width * Math.Max(0, combo.Remaining) / stock);
            var rest = new RectangleF(bar.Right - rw, bar.Y, rw, bar.Height);
            g.FillRectangle(Brushes.Orange, rest);
            g.DrawRectangle(Pens.Gray, bar.X, bar.Y, bar.Width, bar.Height);
            g.DrawString($"余 {combo.Remaining:0.###}", _font, Brushes.Black, bar.Right + 6, bar.Y + 5);
            g.DrawString($"{combo.BarUtilization:F1}%  ×{combo.Count}", _bold, Brushes.Black, bar.Right + 90, bar.Y + 5);
        }
    }
}
