using System.Drawing;

namespace SELTETEC.Properties
{
    /// <summary>
    /// The plug-in's icons. The artwork is missing: each is a blank 24×24 placeholder.
    /// </summary>
    internal class Resources
    {
        private static Bitmap Blank() => new Bitmap(24, 24);

        internal static Bitmap cyj_c => Blank();
        internal static Bitmap cyj_ck => Blank();
        internal static Bitmap cyj_dk => Blank();
        internal static Bitmap cyj_gjsx => Blank();
        internal static Bitmap cyj_jxg => Blank();
        internal static Bitmap cyj_larea => Blank();
        internal static Bitmap cyj_mac => Blank();
        internal static Bitmap cyj_mc => Blank();
        internal static Bitmap cyj_pb => Blank();
        internal static Bitmap cyj_pxsm => Blank();
        internal static Bitmap draritra_bctc => Blank();
        internal static Bitmap draritra_jh => Blank();
        internal static Bitmap draritra_lcurve => Blank();
        internal static Bitmap draritra_logo24 => Blank();
        internal static Bitmap draritra_qmpy => Blank();
        internal static Bitmap draritra_qmsx => Blank();
        internal static Bitmap draritra_tp => Blank();
        internal static Bitmap draritra_xtc => Blank();
        internal static Bitmap draritra_zld => Blank();
    }
}
