/*
 * Passes its input data to its output only after a remote service accepts the given serial number
 * together with this machine's network address. The outcome is cached in instance fields, so later
 * solves with the same serial skip the request. SolveInstance decides from the cached state
 * whether to validate. ValidateSerialAndMac reads the address through RetrieveMacAddress, posts
 * both values with a 10-second wait and maps every failure path to false. On success the data is
 * forwarded on this solve and on every later solve with the same serial. On failure an error is
 * posted and nothing is output until the serial changes.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using System.Drawing;
using SELTETEC.Services;

namespace RenroVo
{
    public class JMEncryptionComponent : GH_Component
    {
        /// <summary>
        /// isValidated and validationFailed are never both true. Both are cleared whenever the
        /// serial differs from lastValidatedSerialNumber.
        /// </summary>
        private bool isValidated = false; // Control variable: track if validation succeeded
        private bool validationFailed = false; // Control variable: track if validation failed
        /// <summary>
        /// This holds the last serial that was tried, whether it passed or failed. Changing the
        /// data input alone never triggers a new validation.
        /// </summary>
        private string? lastValidatedSerialNumber = null; // Track the last validated SerialNumber
        private readonly object validationLock = new object();

        public JMEncryptionComponent()
            : base("MAC加密", "MAC Encrypt", "通过MAC地址进行的数据加密模块, 使用方法见穿云箭GH\"plugin-docs.example\"", "CYJ", "加密")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("SerialNumber", "s", "序列号", GH_ParamAccess.item);
            pManager.AddGenericParameter("InputData", "i", "输入数据", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("OutputData", "out", "输出数据", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string serialNumber = "";
            object? inputData = null;

            // Get inputs
            if (!DA.GetData(0, ref serialNumber)) return;
            if (!DA.GetData(1, ref inputData)) return;

            // Check for new SerialNumber input
            bool serialNumberChanged = false;
            // Example: the first solve with "A" finds null here and validates. Later solves with
            // "A" skip straight to the isValidated check. Switching to "B" clears both flags and
            // validates "B".
            if (lastValidatedSerialNumber == null || !lastValidatedSerialNumber.Equals(serialNumber, StringComparison.Ordinal))
            {
                serialNumberChanged = true;
                isValidated = false; // Reset validation flags on new SerialNumber
                validationFailed = false;
            }

            // Only validate if needed
            if (!isValidated && !validationFailed && serialNumberChanged)
            {
                lock (validationLock) // Ensure thread safety for validation logic
                {
                    // Re-check after acquiring the lock
                    if (!isValidated && !validationFailed && serialNumberChanged)
                    {
                        // A timeout, a network error or an exception also returns false here. Such
                        // a failure is cached like a rejection, and "A" is not retried until a
                        // different serial is entered and then "A" again.
                        if (ValidateSerialAndMac(serialNumber))
                        {
                            isValidated = true; // Validation succeeded
                            lastValidatedSerialNumber = serialNumber; // Cache the SerialNumber
                        }
                        else
                        {
                            validationFailed = true; // Validation failed
                            lastValidatedSerialNumber = serialNumber; // Also cache failed SerialNumber
                            // ValidateSerialAndMac has usually posted its own, more specific
                            // message already, so two errors can appear.
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "验证失败，请检查序列号和授权的MAC地址。");
                            return;
                        }
                    }
                }
            }

            // Only process data once validation is successful
            if (isValidated)
            {
                DA.SetData(0, inputData); // Pass through the input data
            }
        }


        private bool ValidateSerialAndMac(string serialNumber)
        {
            try
            {
                // 获取当前机器的MAC地址
                string macAddress = RetrieveMacAddress();

                // A missing address stops validation before any request is sent.
                if (string.IsNullOrEmpty(macAddress))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "无法获取MAC地址。");
                    return false;
                }

                // The address is sent in the colon-separated hex form built by RetrieveMacAddress,
                // for example "00:1A:2B:3C:4D:5E".
                var parameters = new Dictionary<string, string>
                {
                    {"serial_number", serialNumber},
                    {"mac_address", macAddress}
                };

                // 发送验证请求到 API
                var task = Task.Run(() => ApiClient.PostAsync(
                    "api/license/verify-mac.php",
                    parameters));

                // The solving thread is blocked for at most 10 seconds. After that the validation
                // counts as failed.
                if (!task.Wait(10000)) // 10秒超时
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "验证请求超时，请检查网络连接。");
                    return false;
                }

                var result = task.Result;

                // 处理验证结果
                if (result.Success)
                {
                    if (ApiClient.GetDataBool(result, "valid"))
                    {
                        return true; // 验证通过
                    }
                    else
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "验证失败，请检查序列号和授权的MAC地址");
                        return false;
                    }
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "验证请求失败，请检查网络连接");
                    return false;
                }
            }
            catch (Exception)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "验证时发生错误，请检查网络连接");
                return false;
            }
        }

        /// <summary>
        /// Uses the same rule and format as GetMacAddressComponent, which is the first Up interface
        /// and uppercase hex bytes joined by colons. The value sent therefore matches that
        /// component's output when interfaces are listed in the same order.
        /// </summary>
        private string RetrieveMacAddress()
        {
            try
            {
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var networkInterface in networkInterfaces)
                {
                    if (networkInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        var macAddress = string.Join(":", networkInterface.GetPhysicalAddress()
                            .GetAddressBytes()
                            .Select(b => b.ToString("X2")));

                        return macAddress;
                    }
                }
            }
            catch
            {
                // After a caught exception the method falls through to return null, and
                // ValidateSerialAndMac treats null as a failure.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "获取MAC地址时发生错误");
            }
            return null;
        }

        protected override System.Drawing.Bitmap Icon => SELTETEC.Properties.Resources.cyj_mc;
        public override Guid ComponentGuid => new Guid("cea99678-134a-45ca-8302-ecb5ca48975c");
    }
}
