/*
 * Turns a raster image into a grid of placed copies of user-drawn geometry, and the brightness of
 * each sampled pixel decides which copy goes at that point. SolveInstance gathers and checks the
 * inputs, then passes them to GenerateShapesFromImage. That method loads the image and optionally
 * resizes it, runs it through AdjustExposure and, when asked, InvertImageColors, flips it
 * vertically and samples one pixel every spacing pixels. Map and Clamp turn each sampled
 * brightness into an index into the pattern list, and the chosen pattern is duplicated and centred
 * on the sample's pixel coordinates, so one pixel equals one model unit. Exceptions from loading
 * or processing are caught and reported as an error.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RenroVo
{
    public class PerforatedPanelComponent : GH_Component
    {
        public PerforatedPanelComponent() : base("图像排孔", "PPanel", "把图片以特定孔排布在工作面", "CYJ", "穿云箭")
        {
        }

        /// <summary>
        /// Registration order fixes the indices SolveInstance reads: 0 path, 1 patterns, 2 spacing,
        /// 3 invert, 4 width, 5 height, 6 exposure, 7 limit. The pattern list is indexed from
        /// darkest match to brightest match.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("图片路径", "IP", "选择图片路径", GH_ParamAccess.item);
            pManager.AddGeometryParameter("模具图案", "D", "预先绘制的模具图案", GH_ParamAccess.list);
            pManager.AddIntegerParameter("孔间距", "S", "开孔间距", GH_ParamAccess.item, 10);
            pManager.AddBooleanParameter("是否反色", "I", "是否反色处理图像", GH_ParamAccess.item, false);
            // Width and height are pixel counts for the resize, and they take effect only when
            // both are positive. Sample positions become model coordinates directly, so these
            // values also set the panel size in model units.
            pManager.AddIntegerParameter("图像宽度", "W", "指定图像宽度(mm)", GH_ParamAccess.item, -1);
            pManager.AddIntegerParameter("图像高度", "H", "指定图像高度(mm)", GH_ParamAccess.item, -1);
            pManager.AddNumberParameter("曝光度", "E", "调整图像曝光度（-1.0到1.0）", GH_ParamAccess.item, 0.0);
            // With the default 0 the scan is unlimited; any positive value stops sampling once
            // that many shapes exist.
            pManager.AddIntegerParameter("最大点数", "Max", "最大生成点数，0表示无限制", GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Shapes", "S", "Generated shapes", GH_ParamAccess.list);
            // Reports how many shapes were placed, which equals the length of the list on output
            // 0.
            pManager.AddIntegerParameter("实际生成数量", "C", "实际生成的形状数量", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {

            if (!QuateTia.GH_PluginLicenseManager.IsLicensed())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "插件未激活，请激活插件后使用。");
                return;
            }

            string imagePath = string.Empty;
            List<GeometryBase> moldPatterns = new List<GeometryBase>();
            int spacing = 10;
            bool invertColors = false;
            int width = -1, height = -1;
            double exposure = 0.0;
            int maxPoints = 0;

            // If any input fails to arrive, the solve ends silently with no outputs and no
            // message.
            if (!DA.GetData(0, ref imagePath)) return;
            if (!DA.GetDataList(1, moldPatterns)) return;
            if (!DA.GetData(2, ref spacing)) return;
            if (!DA.GetData(3, ref invertColors)) return;
            if (!DA.GetData(4, ref width)) return;
            if (!DA.GetData(5, ref height)) return;
            if (!DA.GetData(6, ref exposure)) return;
            if (!DA.GetData(7, ref maxPoints)) return;

            // An empty pattern list would leave no index to pick, and a spacing of zero or less
            // would never advance the sampling loops, so both are rejected before any image work.
            if (moldPatterns == null || moldPatterns.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "模具图案不能为空");
                return;
            }

            if (spacing <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "孔间距必须大于0");
                return;
            }

            try
            {
                // File, resize and GDI+ failures surface here as exceptions and are turned into a
                // single error message.
                var result = GenerateShapesFromImage(imagePath, moldPatterns, spacing, invertColors, width, height, exposure, maxPoints);

                // Output results
                DA.SetDataList(0, result.shapes);
                DA.SetData(1, result.count);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"处理失败: {ex.Message}");
            }
        }

        // InvertImageColors using LockBits and unsafe code for efficiency
        private unsafe Bitmap InvertImageColors(Bitmap img)
        {
            Bitmap invertedImg = new Bitmap(img.Width, img.Height);

            // 锁定原始图片的像素数据
            Rectangle rect = new Rectangle(0, 0, img.Width, img.Height);
            BitmapData srcData = img.LockBits(rect, ImageLockMode.ReadOnly, img.PixelFormat);
            BitmapData destData = invertedImg.LockBits(rect, ImageLockMode.WriteOnly, invertedImg.PixelFormat);

            int bytesPerPixel = Image.GetPixelFormatSize(img.PixelFormat) / 8;
            int stride = srcData.Stride;

            byte* srcPtr = (byte*)srcData.Scan0;
            byte* destPtr = (byte*)destData.Scan0;

            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    // Rows are offset by the stride rather than by width times bytesPerPixel,
                    // because each row can carry padding past its last pixel.
                    int index = y * stride + x * bytesPerPixel;

                    // 反色计算
                    destPtr[index] = (byte)(255 - srcPtr[index]);       // Blue
                    destPtr[index + 1] = (byte)(255 - srcPtr[index + 1]); // Green
                    destPtr[index + 2] = (byte)(255 - srcPtr[index + 2]); // Red
                }
            }

            img.UnlockBits(srcData);
            invertedImg.UnlockBits(destData);

            return invertedImg;
        }

        // GenerateShapesFromImage 方法
        private (List<GeometryBase> shapes, int count) GenerateShapesFromImage(
    string imagePath,
    List<GeometryBase> moldPatterns,
    int spacing,
    bool invertColors,
    int width,
    int height,
    double exposure,
    int maxPoints)
        {
            // Opening the file here means a missing or unreadable path throws and is reported by
            // SolveInstance. The using block releases the bitmap when the method returns.
            using (Bitmap originalImage = new Bitmap(imagePath))
            {
                Bitmap img = null;
                try
                {
                    // 尺寸调整
                    if (width > 0 && height > 0)
                    {
                        double originalAspect = (double)originalImage.Width / originalImage.Height;
                        double targetAspect = (double)width / height;

                        if (originalAspect != targetAspect)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"图片已变形，未等比缩放。原始尺寸: {originalImage.Width}x{originalImage.Height}，调整后尺寸: {width}x{height}。");
                        }

                        img = new Bitmap(originalImage, new Size(width, height));
                    }
                    else
                    {
                        // Copying even when no resize is needed gives img a bitmap of its own,
                        // which the finally block can dispose separately from originalImage.
                        img = new Bitmap(originalImage);
                    }

                    // adjustedImg is always a fresh 32-bit ARGB bitmap, and so is the inverted
                    // copy. The byte reads below can therefore rely on 4-byte pixels with blue,
                    // green and red at offsets 0, 1 and 2.
                    using (Bitmap adjustedImg = AdjustExposure(img, exposure))
                    using (Bitmap processedImg = invertColors ? InvertImageColors(adjustedImg) : adjustedImg)
                    {
                        // 图像变换：180° 旋转并水平翻转
                        processedImg.RotateFlip(RotateFlipType.Rotate180FlipX);

                        int imgWidth = processedImg.Width;
                        int imgHeight = processedImg.Height;

                        List<GeometryBase> resultShapes = new List<GeometryBase>();
                        int generatedPointsCount = 0;

                        // 提前锁定图像像素数据以提高访问效率
                        Rectangle rect = new Rectangle(0, 0, imgWidth, imgHeight);
                        // The pixels are copied once into a managed array and the bitmap is
                        // unlocked at once, so the loop reads plain bytes without holding the
                        // lock. The loop still addresses rows with the stride kept in imgData.
                        System.Drawing.Imaging.BitmapData imgData = processedImg.LockBits(rect, ImageLockMode.ReadOnly, processedImg.PixelFormat);
                        int byteCount = Math.Abs(imgData.Stride) * imgHeight;
                        byte[] imgPixels = new byte[byteCount];
                        Marshal.Copy(imgData.Scan0, imgPixels, 0, byteCount);
                        processedImg.UnlockBits(imgData);

                        int bytesPerPixel = Image.GetPixelFormatSize(processedImg.PixelFormat) / 8;

                        // Sampling starts at 0 and steps by spacing pixels in both directions. A
                        // 100x50 image with spacing 10 samples x = 0..90 and y = 0..40, which
                        // gives at most 50 shapes. The limit is checked in both loops so the outer
                        // loop also stops once it is reached.
                        for (int y = 0; y < imgHeight; y += spacing)
                        {
                            if (maxPoints > 0 && generatedPointsCount >= maxPoints)
                                break;

                            for (int x = 0; x < imgWidth; x += spacing)
                            {
                                if (maxPoints > 0 && generatedPointsCount >= maxPoints)
                                    break;

                                // 限制 x, y 不超过图像边界
                                int validX = Math.Min(x, imgWidth - 1);
                                int validY = Math.Min(y, imgHeight - 1);
                                int pixelIndex = validY * imgData.Stride + validX * bytesPerPixel;

                                // 计算灰度
                                int brightness = (int)(imgPixels[pixelIndex + 2] * 0.299 +
                                                       imgPixels[pixelIndex + 1] * 0.587 +
                                                       imgPixels[pixelIndex] * 0.114);

                                // 映射亮度到 [0, moldPatterns.Count - 1]
                                int idx = (int)Math.Round(Map(brightness, 0, 255, 0, moldPatterns.Count - 1));
                                idx = Clamp(idx, 0, moldPatterns.Count - 1);

                                // 根据 invertColors 判断是否跳过当前亮度
                                if (invertColors)
                                {
                                    if (brightness > 240) continue;
                                }
                                else
                                {
                                    if (brightness < 15) continue;
                                }

                                // 复制对应的模具图案
                                GeometryBase shape = moldPatterns[idx].Duplicate();
                                // 使用包围盒中心作为几何体中心
                                BoundingBox bbox = shape.GetBoundingBox(true);
                                Point3d center = bbox.Center;
                                // Moves the bounding-box centre to (x, y, 0), so the sample's
                                // pixel coordinates become model X and Y and the pattern's Z
                                // offset is removed. A pattern centred at (5, 5, 2) placed at
                                // sample (30, 20) moves by (25, 15, -2).
                                Vector3d translation = new Vector3d(x - center.X, y - center.Y, -center.Z);
                                shape.Transform(Transform.Translation(translation));
                                resultShapes.Add(shape);
                                generatedPointsCount++;

                            }
                        }
                        return (resultShapes, generatedPointsCount);
                    }
                }
                finally
                {
                    // 释放资源
                    img?.Dispose();
                }
            }
        }

        // 自定义的图像曝光调整函数
        private Bitmap AdjustExposure(Bitmap img, double exposure)
        {
            float factor = (float)Math.Pow(2, exposure); // 将线性曝光进行非线性变化

            using (ImageAttributes imgAttributes = new ImageAttributes())
            {
                ColorMatrix colorMatrix = new ColorMatrix(new float[][]
                {
                    new float[] { factor, 0, 0, 0, 0 },  // 红色通道
                    new float[] { 0, factor, 0, 0, 0 },  // 绿色通道
                    new float[] { 0, 0, factor, 0, 0 },  // 蓝色通道
                    new float[] { 0, 0, 0, 1, 0 },       // Alpha透明度
                    new float[] { 0, 0, 0, 0, 1 }        // 亮度和对比度
                });
                imgAttributes.SetColorMatrix(colorMatrix);

                Bitmap adjustedImg = new Bitmap(img.Width, img.Height);
                using (Graphics g = Graphics.FromImage(adjustedImg))
                {
                    g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height),
                                0, 0, img.Width, img.Height, GraphicsUnit.Pixel, imgAttributes);
                }
                return adjustedImg;
            }
        }

        /// <summary>
        /// Rescales a value linearly from the source range to the target range. An empty source
        /// range returns fromTarget instead of dividing by zero. Results outside the target range
        /// are not limited, which is why the caller clamps the rounded index afterwards.
        /// </summary>
        private double Map(double value, double fromSource, double toSource, double fromTarget, double toTarget)
        {
            if (fromSource == toSource)
                return fromTarget;
            return ((value - fromSource) / (toSource - fromSource)) * (toTarget - fromTarget) + fromTarget;
        }

        private int Clamp(int value, int min, int max)
        {
            return (value < min) ? min : (value > max) ? max : value;
        }

        private double Clamp(double value, double min, double max)
        {
            return (value < min) ? min : (value > max) ? max : value;
        }

        public override Guid ComponentGuid => new Guid("E8DEF59E-B69C-4FA2-BC75-4F4C34BF7BE8");

        protected override Bitmap Icon => SELTETEC.Properties.Resources.cyj_ck;
    }
}
