/*
 * These tests check the point grid component's layout order and input errors, and that the MAC
 * address component outputs the hex address of the first network interface that is up. Each test
 * builds a component, solves it through Host and compares outputs or runtime messages.
 */
using System.Linq;
using System.Net.NetworkInformation;
using Grasshopper.Kernel;
using Rhino.Geometry;
using RenroVo.PointGridPlugin;
using Xunit;

namespace RenroVo.Tests
{
    public class BuildTests
    {
        [Fact]
        public void PointGridLaysRowsOfMirroredColumns()
        {
            Host.PassLicence();
            // Inputs are origin, rows 2, columns 3, row spacing 10, column spacing 5 and order 1;
            // order 1 steps columns −5 in X and rows −10 in Y, listing row by row.
            var c = Host.Solve(new PointGridComponent(), new Point3d(0, 0, 0), 2, 3, 10.0, 5.0, 1);
            var pts = Host.Out(c, 0).Cast<Point3d>().ToList();
            Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(-5, 0, 0), new Point3d(-10, 0, 0),
                new Point3d(0, -10, 0), new Point3d(-5, -10, 0), new Point3d(-10, -10, 0) }, pts);
            // Order 2 with one column steps the rows +10 in Y instead.
            Host.Solve(c, new Point3d(0, 0, 0), 2, 1, 10.0, 5.0, 2);
            Assert.Equal(new object[] { new Point3d(0, 0, 0), new Point3d(0, 10, 0) }, Host.Out(c, 0));
        }

        [Fact]
        public void PointGridRejectsEmptyCountsAndUnknownOrder()
        {
            Host.PassLicence();
            var c = Host.Solve(new PointGridComponent(), new Point3d(0, 0, 0), 0, 3, 10.0, 5.0);
            Assert.Equal(new[] { "行数和列数必须大于0" }, Host.Messages(c, GH_RuntimeMessageLevel.Error));
            // Order 4 is outside 0–3, so an error is raised and no points are output.
            Host.Solve(c, new Point3d(0, 0, 0), 2, 3, 10.0, 5.0, 4);
            Assert.Equal(new[] { "顺序参数必须在0-3之间" }, Host.Messages(c, GH_RuntimeMessageLevel.Error));
            Assert.Empty(Host.Out(c, 0));
        }

        [Fact]
        public void MacComponentGivesTheFirstUpInterfaceAddress()
        {
            var c = Host.Solve(new GetMacAddressComponent());
            // First throws if no interface is up, which fails the test.
            var up = NetworkInterface.GetAllNetworkInterfaces().First(n => n.OperationalStatus == OperationalStatus.Up);
            // Each address byte becomes two uppercase hex digits joined by colons, for example
            // 00:1A:2B:….
            string expected = string.Join(":", up.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            Assert.Equal(new object[] { expected }, Host.Out(c, 0));
            Assert.Equal(SELTETEC.Services.DeviceId.GetDeviceId(), expected);
        }
    }
}
