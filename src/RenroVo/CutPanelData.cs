/*
 * Plain data holders that carry one solve's results from the cutting component to the result
 * panel: CutPanelData for the chosen plan, CutComparisonInfo for each candidate length, and
 * CutComboInfo for each distinct cutting pattern.
 */
using System.Collections.Generic;

namespace RenroVo
{
    // 切割方式组合的统计项。同一套切割方式被复用了多次时合并计数，避免面板上重复显示成几十行。
    // Combos 里的项按出现顺序排列。
    public class CutComboInfo
    {
        public List<double> Pieces = new List<double>();
        public double Remaining;
        /// <summary>
        /// Percent of the stock length consumed by this bar's pieces together with their saw loss.
        /// </summary>
        public double BarUtilization;
        public int Count;

        public CutComboInfo() { }
    }

    // 单个候选长度的方案统计。范围优选模式下为每个候选长度都求一次 SolveForStock，
    // 按 (利用率 desc, 根数 asc, 长度 asc) 排序，最佳候选标记 Best=true。
    public class CutComparisonInfo
    {
        public double Length;
        public double Utilization;
        public int Bars;
        public bool Best;
        public double TotalWasteMm;
        // 每条切割方式的统计明细。
        public List<CutComboInfo> Combos;
        public string SummaryText = "";
    }

    // 组件求解完成后用于推送给可选 GUI 面板的数据；面板只在用户主动打开时才接收。
    public class CutPanelData
    {
        public bool RangeMode;
        public double StockLength;
        public double AvgUtilization;
        public int Bars;
        public double TotalWasteMm;
        public List<CutComboInfo> Combos = new List<CutComboInfo>();
        public List<CutComparisonInfo> Comparison = new List<CutComparisonInfo>();
        public string SummaryText = "";
    }
}
