/*
 * Passes its input data through to its output only after a remote service accepts a username and
 * key pair. On refusal, timeout or a malformed key, a message string is written to that same
 * output. The order is: read username and key, check the key is alphanumeric, read the data, post
 * to the key-verification endpoint, wait up to 10 seconds, then require both result.Success and a
 * true "valid" field. The request is sent again on every solve, because no result is kept between
 * solves.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using System.Drawing;
using System.Security.Cryptography;
using System.Threading.Tasks;
using SELTETEC.Services;

namespace RenroVo
{
    public class JMComponent : GH_Component
    {
        public JMComponent()
            : base("key加密", "key encryption", "通过key进行的数据加密模块,使用方法见穿云箭GH\"plugin-docs.example\"", "CYJ", "加密")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Username", "u", "用户名", GH_ParamAccess.item);
            pManager.AddTextParameter("ApiKey", "k", "密钥", GH_ParamAccess.item);
            pManager.AddGenericParameter("InputData", "i", "输入数据", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("OutputData", "out", "输出数据", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string username = "";
            string apiKey = "";
            object inputData = null;

            // 获取输入数据
            if (!DA.GetData(0, ref username))
                return;
            if (!DA.GetData(1, ref apiKey))
                return;

            // 验证 `apiKey` 是否符合数字和字母
            if (!IsValidApiKey(apiKey))
            {
                // Messages go out on output 0 as data, so downstream components receive this
                // string in place of the input.
                DA.SetData(0, "密钥只能是数字和字母");
                return;
            }

            // The data input is read only after the key check, so a bad key is reported even when
            // no data is connected.
            if (!DA.GetData(2, ref inputData))
                return;

            try
            {
                var parameters = new Dictionary<string, string>
                {
                    {"username", username},
                    {"api_key", apiKey}
                };

                // 发送验证请求到 API
                var task = Task.Run(() => ApiClient.PostAsync(
                    "api/license/verify-key.php",
                    parameters));

                if (!task.Wait(10000)) // 10秒超时
                {
                    DA.SetData(0, "验证请求超时，请检查网络连接");
                    return;
                }

                // Result is read only after Wait has returned true. A faulted request makes Wait
                // throw, and the handler below catches it.
                var result = task.Result;

                // 处理验证结果
                if (result.Success && ApiClient.GetDataBool(result, "valid"))
                {
                    DA.SetData(0, inputData); // 返回输入数据
                }
                else
                {
                    DA.SetData(0, "身份验证失败，请联系插件作者");
                }
            }
            catch (Exception)
            {
                // On an exception, only a runtime message is posted and the output stays unset.
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "验证请求失败，请检查网络连接");
            }
        }

        // 验证 `apiKey` 是否符合数字和字母
        private bool IsValidApiKey(string apiKey)
        {
            // The pattern requires one or more ASCII letters or digits. "" fails because of the +,
            // "ab-12" fails because of the hyphen, and "Ab12" passes.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[a-zA-Z0-9]+$");
            return regex.IsMatch(apiKey);
        }

        protected override System.Drawing.Bitmap Icon => SELTETEC.Properties.Resources.cyj_c;
        public override Guid ComponentGuid => new Guid("cea99678-134a-45ca-8302-ecb5ca48970c");
    }
}
