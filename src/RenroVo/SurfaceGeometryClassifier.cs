/*
 * Decides which Breps are the same shape up to rotation and translation, and groups them greedily.
 * ClassifySurfaces takes each Brep not yet grouped as a seed and tests every later ungrouped Brep
 * against it with AreSurfacesSimilar. That test first rejects on face and edge counts and on area
 * or solid volume differences. It then gathers feature points, normals and edge directions,
 * centres and sorts the points by distance from their centroid, and fits a rotation with the
 * Kabsch method using a MathNet SVD. A pair matches only if the fitted rotation's determinant, its
 * RMS error and the pairwise angle spreads all stay within the tolerance set at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace RenroVo
{
    /// <summary>
    /// 曲面几何特征分析器
    /// </summary>
    public class SurfaceGeometryClassifier
    {
        /// <summary>
        /// One value serves as the absolute length, area and volume limit, the RMS bound (times
        /// five), the angle rounding step in radians and the bucket width for sorting.
        /// </summary>
        private double _tolerance;
        /// <summary>
        /// Per-face sample budget; ExtractFeatureData splits it into a u-by-v grid.
        /// </summary>
        private int _samplePoints;

        public SurfaceGeometryClassifier(double tolerance, int samplePoints)
        {
            _tolerance = tolerance;
            _samplePoints = samplePoints;
        }

        /// <summary>
        /// 将曲面按几何相似性分组
        /// </summary>
        public List<List<Brep>> ClassifySurfaces(List<Brep> surfaces)
        {
            List<List<Brep>> surfaceGroups = new List<List<Brep>>();
            HashSet<int> processed = new HashSet<int>();

            for (int i = 0; i < surfaces.Count; i++)
            {
                if (processed.Contains(i)) continue;

                List<Brep> currentGroup = new List<Brep> { surfaces[i] };
                processed.Add(i);

                for (int j = i + 1; j < surfaces.Count; j++)
                {
                    if (processed.Contains(j)) continue;

                    // Candidates are compared only with the seed surfaces[i], so members of a
                    // group need to match the seed, not each other.
                    if (AreSurfacesSimilar(surfaces[i], surfaces[j]))
                    {
                        currentGroup.Add(surfaces[j]);
                        processed.Add(j);
                    }
                }

                // Each index is marked processed exactly once, so every Brep lands in exactly one
                // group, and groups start in input order.
                surfaceGroups.Add(currentGroup);
            }

            return surfaceGroups;
        }

        /// <summary>
        /// 判断两个曲面是否几何相似
        /// </summary>
        private bool AreSurfacesSimilar(Brep surface1, Brep surface2)
        {
            if (!AreBasicPropertiesSimilar(surface1, surface2)) return false;

            FeatureData features1 = ExtractFeatureData(surface1);
            FeatureData features2 = ExtractFeatureData(surface2);

            // The point count is vertices plus faces times grid size, so a cheap count check runs
            // before the rotation fit.
            if (features1.Points.Count != features2.Points.Count) return false;

            return FindMatchingTransformNoMirror(features1, features2);
        }

        /// <summary>
        /// 检查曲面的基本属性是否相似
        /// </summary>
        private bool AreBasicPropertiesSimilar(Brep surface1, Brep surface2)
        {
            if (surface1.Faces.Count != surface2.Faces.Count) return false;
            if (surface1.Edges.Count != surface2.Edges.Count) return false;

            // Volume is compared only when both Breps are solid; if either mass computation
            // returns null, that comparison is skipped.
            if (surface1.IsSolid && surface2.IsSolid)
            {
                VolumeMassProperties mp1 = VolumeMassProperties.Compute(surface1);
                VolumeMassProperties mp2 = VolumeMassProperties.Compute(surface2);
                if (mp1 != null && mp2 != null && Math.Abs(mp1.Volume - mp2.Volume) > _tolerance)
                    return false;
            }

            AreaMassProperties amp1 = AreaMassProperties.Compute(surface1);
            AreaMassProperties amp2 = AreaMassProperties.Compute(surface2);
            // Absolute difference: with tolerance 0.01, areas 10.005 and 10.020 differ by 0.015
            // and are rejected.
            if (amp1 != null && amp2 != null && Math.Abs(amp1.Area - amp2.Area) > _tolerance)
                return false;

            return true;
        }

        /// <summary>
        /// 提取几何特征数据
        /// </summary>
        private FeatureData ExtractFeatureData(Brep surface)
        {
            FeatureData features = new FeatureData();

            // 提取顶点信息
            foreach (var vertex in surface.Vertices)
            {
                // Vertices come first, then the face samples, so the point order follows the
                // Brep's own vertex and face order.
                features.Points.Add(vertex.Location);
            }

            // 采样表面
            foreach (var face in surface.Faces)
            {
                Interval domainU = face.Domain(0);
                Interval domainV = face.Domain(1);

                // With 20 samples, sqrt gives 4.47, so u is 4 and v is 20/4 = 5. With 3 samples, u
                // is 1 raised to 2 and v is 3/2 = 1 raised to 2, which keeps the divisors below
                // nonzero.
                int uSamples = Math.Max(2, (int)Math.Sqrt(_samplePoints));
                int vSamples = Math.Max(2, _samplePoints / uSamples);

                for (int i = 0; i < uSamples; i++)
                {
                    for (int j = 0; j < vSamples; j++)
                    {
                        // The factor i/(uSamples-1) runs from 0 to 1 inclusive, so the grid
                        // reaches both ends of each domain.
                        double u = domainU.Min + (domainU.Max - domainU.Min) * i / (uSamples - 1);
                        double v = domainV.Min + (domainV.Max - domainV.Min) * j / (vSamples - 1);

                        features.Points.Add(face.PointAt(u, v));
                        features.Normals.Add(face.NormalAt(u, v));
                    }
                }
            }

            // 提取边缘方向
            foreach (var edge in surface.Edges)
            {
                if (edge.IsValid && edge.EdgeCurve != null)
                {
                    // This is the chord from start to end, not a tangent; a closed edge gives a
                    // zero vector, which the length check drops.
                    Vector3d direction = edge.EdgeCurve.PointAtEnd - edge.EdgeCurve.PointAtStart;
                    if (direction.Length > _tolerance)
                    {
                        direction.Unitize();
                        features.Directions.Add(direction);
                    }
                }
            }

            return features;
        }

        /// <summary>
        /// 查找匹配变换，只允许旋转和平移，禁止镜像
        /// </summary>
        private bool FindMatchingTransformNoMirror(FeatureData features1, FeatureData features2)
        {
            // The rotation fit needs at least three points; this also ensures ComputeCentroid
            // never divides by zero.
            if (features1.Points.Count < 3 || features2.Points.Count < 3) return false;

            Point3d centroid1 = ComputeCentroid(features1.Points);
            Point3d centroid2 = ComputeCentroid(features2.Points);

            List<Point3d> centered1 = CenterPoints(features1.Points, centroid1);
            List<Point3d> centered2 = CenterPoints(features2.Points, centroid2);

            // The k-th point of one sorted list is paired with the k-th point of the other, so
            // matching depends on the distance buckets lining up.
            List<Point3d> sorted1 = SortPointsByDistance(centered1);
            List<Point3d> sorted2 = SortPointsByDistance(centered2);

            double[,] R = ComputeKabschRotation(sorted1, sorted2);

            // A reflection gives a determinant near -1, so requiring about +1 rejects mirror
            // images.
            if (Math.Abs(MatrixDeterminant3x3(R) - 1.0) > _tolerance) return false;

            double rmsError = ComputeRmsError(sorted1, sorted2, R);
            // With the default tolerance 0.01, the RMS error must stay at or below 0.05.
            if (rmsError > _tolerance * 5) return false;

            List<Vector3d> rotatedNormals = features1.Normals.Select(n => ApplyRotation(R, n)).ToList();
            if (rotatedNormals.Count != features2.Normals.Count) return false;

            // Pairwise angles among the normals are compared as sorted lists, not normal by
            // normal.
            if (rotatedNormals.Count > 0 && !AreVectorDistributionsSimilar(rotatedNormals, features2.Normals))
                return false;

            List<Vector3d> rotatedDirections = features1.Directions.Select(d => ApplyRotation(R, d)).ToList();
            // When the edge-direction counts differ or the second set is empty, this check is
            // skipped rather than failing.
            if (features2.Directions.Count > 0 && rotatedDirections.Count == features2.Directions.Count)
            {
                if (!AreVectorDistributionsSimilar(rotatedDirections, features2.Directions))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// 按照距离重心进行排序，并处理容差导致的浮点误差问题
        /// </summary>
        private List<Point3d> SortPointsByDistance(List<Point3d> pts)
        {
            // Points are bucketed by rounding distance/tolerance: with tolerance 0.01, distances
            // 1.234 and 1.236 fall in buckets 123 and 124. The ThenBy keeps the original order
            // within a bucket, and the 1e-9 floor avoids division by zero.
            return pts.Select((p, i) => new { p, dist = Math.Sqrt(p.X * p.X + p.Y * p.Y + p.Z * p.Z), idx = i })
                      .OrderBy(x => Math.Round(x.dist / Math.Max(_tolerance, 1e-9)))
                      .ThenBy(x => x.idx)
                      .Select(x => x.p).ToList();
        }

        private bool AreVectorDistributionsSimilar(List<Vector3d> vecs1, List<Vector3d> vecs2)
        {
            if (vecs1.Count != vecs2.Count) return false;
            if (vecs1.Count == 0) return true;

            List<double> angles1 = ComputeAngleDistribution(vecs1);
            List<double> angles2 = ComputeAngleDistribution(vecs2);

            if (angles1.Count != angles2.Count) return false;

            angles1.Sort();
            angles2.Sort();

            int errors = 0;
            // Up to a fifth of the angles may mismatch, with at least one: 10 vectors give 45
            // angles and allow 9 mismatches, and a tenth fails.
            int maxErrors = Math.Max(1, angles1.Count / 5);

            for (int i = 0; i < angles1.Count; i++)
            {
                if (Math.Abs(angles1[i] - angles2[i]) > _tolerance)
                {
                    errors++;
                    if (errors > maxErrors) return false;
                }
            }

            return true;
        }

        private Point3d ComputeCentroid(List<Point3d> points)
        {
            double x = 0, y = 0, z = 0;
            foreach (var p in points)
            {
                x += p.X;
                y += p.Y;
                z += p.Z;
            }
            // Callers pass at least three points, so count is never zero here.
            int count = points.Count;
            return new Point3d(x / count, y / count, z / count);
        }

        private List<Point3d> CenterPoints(List<Point3d> points, Point3d centroid)
        {
            return points.Select(p => new Point3d(p.X - centroid.X, p.Y - centroid.Y, p.Z - centroid.Z)).ToList();
        }

        private double MatrixDeterminant3x3(double[,] m)
        {
            return m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                 - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                 + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
        }

        /// <summary>
        /// Builds the covariance H as the sum of p1·p2ᵀ over paired points, then returns R = V·Uᵀ
        /// from H's SVD, which rotates pts1 onto pts2. pts2 must have at least pts1.Count points.
        /// </summary>
        private double[,] ComputeKabschRotation(List<Point3d> pts1, List<Point3d> pts2)
        {
            int n = pts1.Count;
            double[,] cov = new double[3, 3];
            for (int i = 0; i < n; i++)
            {
                double[] p1 = { pts1[i].X, pts1[i].Y, pts1[i].Z };
                double[] p2 = { pts2[i].X, pts2[i].Y, pts2[i].Z };
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 3; c++)
                        cov[r, c] += p1[r] * p2[c];
            }

            var (U, S, VT) = SvdDecompose(cov);

            // MathNet returns Vᵀ, so it is transposed back to V before forming V·Uᵀ.
            double[,] V = Transpose3x3(VT);
            double[,] Ut = Transpose3x3(U);
            return Multiply3x3(V, Ut);
        }

        private double ComputeRmsError(List<Point3d> pts1, List<Point3d> pts2, double[,] R)
        {
            int n = pts1.Count;
            double sumSq = 0;
            for (int i = 0; i < n; i++)
            {
                Vector3d pRot = ApplyRotation(R, new Vector3d(pts1[i].X, pts1[i].Y, pts1[i].Z));
                var diff = new Vector3d(pRot.X - pts2[i].X, pRot.Y - pts2[i].Y, pRot.Z - pts2[i].Z);
                sumSq += diff.SquareLength;
            }
            // n is at least 3 here, as FindMatchingTransformNoMirror checks.
            return Math.Sqrt(sumSq / n);
        }

        private Vector3d ApplyRotation(double[,] R, Vector3d v)
        {
            return new Vector3d(
                R[0, 0] * v.X + R[0, 1] * v.Y + R[0, 2] * v.Z,
                R[1, 0] * v.X + R[1, 1] * v.Y + R[1, 2] * v.Z,
                R[2, 0] * v.X + R[2, 1] * v.Y + R[2, 2] * v.Z);
        }

        private double[,] Transpose3x3(double[,] m)
        {
            return new double[,] { { m[0, 0], m[1, 0], m[2, 0] }, { m[0, 1], m[1, 1], m[2, 1] }, { m[0, 2], m[1, 2], m[2, 2] } };
        }

        private double[,] Multiply3x3(double[,] A, double[,] B)
        {
            double[,] C = new double[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    for (int k = 0; k < 3; k++)
                        C[i, j] += A[i, k] * B[k, j];
            return C;
        }

        /// <summary>
        /// 负责返回满足需求的左矩阵(U)，奇异值向量(S)，右矩阵(VT)
        /// </summary>
        private (double[,] U, double[] S, double[,] VT) SvdDecompose(double[,] matrix)
        {
            var matrixML = DenseMatrix.OfArray(matrix);
            // 强制开启完整的 SVD (返回所有三个矩阵)
            var svd = matrixML.Svd(true);

            // The results are copied into plain arrays so the rest of the class works only with
            // double[,] and double[].
            return (svd.U.ToArray(), svd.S.ToArray(), svd.VT.ToArray());
        }

        /// <summary>
        /// n vectors give n(n-1)/2 angles in radians, each rounded to a multiple of _tolerance so
        /// that near-equal angles compare equal after sorting.
        /// </summary>
        private List<double> ComputeAngleDistribution(List<Vector3d> vectors)
        {
            List<double> angles = new List<double>();
            for (int i = 0; i < vectors.Count; i++)
            {
                for (int j = i + 1; j < vectors.Count; j++)
                {
                    double angle = Vector3d.VectorAngle(vectors[i], vectors[j]);
                    // 量化角度以配合排序
                    angles.Add(Math.Round(angle / _tolerance) * _tolerance);
                }
            }
            return angles;
        }

        private class FeatureData
        {
            public List<Point3d> Points { get; set; } = new List<Point3d>();
            public List<Vector3d> Normals { get; set; } = new List<Vector3d>();
            public List<Vector3d> Directions { get; set; } = new List<Vector3d>();
        }
    }
}
