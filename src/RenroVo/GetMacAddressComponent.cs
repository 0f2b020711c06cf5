/*
 * Reads this machine's hardware network address and outputs it as text from a Grasshopper
 * component with no inputs. SolveInstance calls RetrieveMacAddress, which takes the first
 * interface that reports status Up and joins its address bytes as two-digit uppercase hex with
 * colons. The component sets output 0 when the result is non-empty and posts an error otherwise.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Grasshopper.Kernel;
using System.Drawing;

namespace RenroVo
{
    public class GetMacAddressComponent : GH_Component
    {
        public GetMacAddressComponent()
            : base("MAC地址", "MAC", "获取计算机MAC地址", "CYJ", "加密")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // No inputs needed for retrieving the MAC address
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output: MAC address
            pManager.AddTextParameter("MAC Address", "MAC", "The MAC address of the current machine", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Retrieve the MAC address
            string macAddress = RetrieveMacAddress();

            // A null result means no interface was Up or the lookup threw. An empty string means
            // the Up interface had a zero-byte physical address, since string.Join over no bytes
            // gives "". Both cases end in the error below.
            if (!string.IsNullOrEmpty(macAddress))
            {
                DA.SetData(0, macAddress);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to retrieve MAC address.");
            }
        }

        private string RetrieveMacAddress()
        {
            try
            {
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

                foreach (var networkInterface in networkInterfaces)
                {
                    // Only the first Up interface is used, in the order GetAllNetworkInterfaces
                    // returns them, so the address shown depends on that order.
                    if (networkInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        // Format the MAC address as a string
                        var macAddress = string.Join(":", networkInterface.GetPhysicalAddress()
                            .GetAddressBytes()
                            .Select(b => b.ToString("X2")));
                        // Example: bytes 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E become
                        // "00:1A:2B:3C:4D:5E".
                        return macAddress;
                    }
                }
            }
            catch (Exception)
            {
                // When this handler runs, null is returned, so SolveInstance adds its own error
                // and two messages appear.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error retrieving MAC address");
            }

            // Return null if unable to get the MAC address
            return null;
        }

        protected override System.Drawing.Bitmap Icon => SELTETEC.Properties.Resources.cyj_mac;

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("2a2bff7c-8c3e-4d50-a7ee-2b5dbf31d8c4");
    }
}
