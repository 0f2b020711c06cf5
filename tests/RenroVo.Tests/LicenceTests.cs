/*
 * Tests the licence check, activation, login, session and key jobs against a local HTTP server
 * that records each request as a path with its fields, and whose every answer the tests expect to
 * be a refusal. Each test starts the server on a free loopback port and points SELTETEC_API_URL at
 * it. Host finds, fills and closes the dialogs the jobs open, and the tests assert on the messages
 * shown and on what was or was not sent.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Grasshopper.Kernel;
using LicenseServer;
using QuateTia;
using RenroVo.PointGridPlugin;
using SELTETEC.Services;
using Xunit;

namespace RenroVo.Tests
{
    /// <summary>The licence, activation, login and key jobs, against the refusing stand-in server.</summary>
    public class LicenceTests : IDisposable
    {
        readonly RefusingServer server;
        /// <summary>
        /// Field initialisers run before the constructor, so the port is set when the server
        /// starts.
        /// </summary>
        readonly int port = FreePort();

        public LicenceTests()
        {
            server = new RefusingServer(port);
            Environment.SetEnvironmentVariable("SELTETEC_API_URL", $"http://127.0.0.1:{port}/");
        }

        public void Dispose()
        {
            server.Dispose();
            // Setting null removes the variable, so the address does not reach later tests.
            Environment.SetEnvironmentVariable("SELTETEC_API_URL", null);
        }

        /// <summary>
        /// Port 0 makes the system pick an unused port, which is read and then released; it is only
        /// known to be free at that moment.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return p;
        }

        string[] Paths() { lock (server.Requests) return server.Requests.Select(r => r.Key).ToArray(); }

        /// <summary>
        /// Reads the private msgbox_text field where the box type has one, otherwise the form's
        /// caption.
        /// </summary>
        static string MessageText(Form box) =>
            box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) as string ?? box.Text;

        /// <summary>Runs the action on a new STA thread, as a click on the canvas or a form would.</summary>
        static Thread OnUiThread(Action action)
        {
            // WinForms dialogs need an STA thread; a background thread cannot keep the test
            // process alive.
            var t = new Thread(() => action()) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return t;
        }

        void CheckAtLoadIsRefused()
        {
            // Deleting the cache first shows that the check itself writes NotLicensed there.
            string cache = Path.Combine(Path.GetTempPath(), "QuateTia_LicenseCache.tmp");
            File.Delete(cache);
            Host.ResetLicence();
            new GH_PluginStartup().PriorityLoad();
            Assert.False(GH_PluginLicenseManager.IsLicensed());
            Assert.Equal("NotLicensed", File.ReadAllText(cache));
            // The refused check opens the activation form; Host closes it, and a solve then
            // reports the plugin as not activated.
            Assert.NotNull(Host.Handle(f => f is LicenseActivationForm));
            var c = Host.Solve(new PointGridComponent(), new Rhino.Geometry.Point3d(0, 0, 0), 2, 3, 10.0, 5.0);
            Assert.Equal(new[] { "插件未激活，请激活插件后使用。" }, Host.Messages(c, GH_RuntimeMessageLevel.Error));
            // Closes a further activation form if one appears within 500 ms; none appearing is
            // also accepted.
            Host.Handle(f => f is LicenseActivationForm, null, 500);
        }

        [Fact]
        public void LicenceCheckAtLoadAsksForThisDeviceAndIsRefused()
        {
            CheckAtLoadIsRefused();
            var ask = server.Requests.First(r => r.Key == "/api/license/check-device.php");
            Assert.Equal(DeviceId.GetDeviceId(), ask.Value["mac_address"]);
        }

        [Fact]
        public void LicenceCheckWithTheServerUnreachableTakesTheErrorPath()
        {
            // Nothing listens on a second free port, so the request fails and nothing is recorded,
            // yet the outcome matches the refused case.
            Environment.SetEnvironmentVariable("SELTETEC_API_URL", $"http://127.0.0.1:{FreePort()}/");
            CheckAtLoadIsRefused();
            Assert.Empty(Paths());
        }

        [Fact]
        public void ActivationMenuSendsTheTrimmedUpperCasedSerialAndShowsTheRefusal()
        {
            var menu = new ToolStripDropDown();
            new RenroVo.LicenseActivationComponent().AppendMenuItems(menu);
            var item = menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "激活插件");
            // The click opens the activation form, so it runs on its own STA thread while Host
            // fills and submits the form.
            OnUiThread(() => item.PerformClick());
            Host.Handle(f => f is LicenseActivationForm, f =>
            {
                Host.All(f).OfType<TextBox>().Single().Text = "  ab-12cd ";
                Host.All(f).OfType<Button>().Single(b => b.Text == "激活").PerformClick();
            });
            var box = Host.Handle(f => f.Text == "激活失败");
            Assert.Equal("序列号无效", MessageText(box));
            var sent = server.Requests.Single(r => r.Key == "/api/license/activate.php").Value;
            // "  ab-12cd " is sent trimmed and upper-cased as AB-12CD, along with the device ID
            // and machine name.
            Assert.Equal("AB-12CD", sent["serial_number"]);
            Assert.Equal(DeviceId.GetDeviceId(), sent["mac_address"]);
            Assert.Equal(Environment.MachineName, sent["computer_name"]);
        }

        [Fact]
        public void BlankSerialIsRefusedWithoutARequest()
        {
            // The thread is joined only after the refusal box is handled, for at most 5 s.
            var done = OnUiThread(() => GH_PluginLicenseManager.ActivateSerialAsync("   ").Wait());
            var box = Host.Handle(f => f.Text == "激活失败");
            done.Join(5000);
            Assert.Equal("序列号不能为空", MessageText(box));
            Assert.Empty(Paths());
        }

        [Fact]
        public void LoginChecksTheCaptchaThenSendsTheCredentialsAndShowsTheRefusal()
        {
            LoginForm form = null;
            var shown = new ManualResetEventSlim();
            // The login form runs its own message loop; Shown signals that it is ready.
            var ui = OnUiThread(() => { form = new LoginForm(); form.Shown += (s, e) => shown.Set(); Application.Run(form); });
            Assert.True(shown.Wait(15000));
            T Field<T>(string name) => (T)typeof(LoginForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            void Set(string box, string text) => form.Invoke(new Action(() => Field<TextBox>(box).Text = text));
            string Click(string caption)
            {
                // BeginInvoke, not Invoke: the click shows a modal box, and Invoke would block
                // until it closed, while this thread must find and close it.
                form.BeginInvoke(new Action(() => Field<Button>("loginButton").PerformClick()));
                var box = Host.Handle(f => f.Text == caption);
                return box == null ? null : MessageText(box);
            }

            // A wrong captcha is refused locally with no request, and the label then shows the
            // current captcha.
            Set("captchaTextBox", "1234");
            Assert.Equal("验证码错误，请重新输入！", Click("错误"));
            Assert.Empty(Paths());
            Assert.Equal("验证码: " + Field<string>("currentCaptcha"), Field<Label>("captchaLabel").Text);
            Set("usernameTextBox", "alice");
            Set("passwordTextBox", "secret");
            // The captcha entered lower-cased still passes; the credentials are then sent and
            // refused.
            Set("captchaTextBox", Field<string>("currentCaptcha").ToLower());
            Assert.Equal("用户名或密码错误", Click("登录失败"));
            var sent = server.Requests.Single(r => r.Key == "/api/license/login.php").Value;
            Assert.Equal(new[] { "alice", "secret", DeviceId.GetDeviceId() }, new[] { sent["username"], sent["password"], sent["device_id"] });
            // A refused login clears the password box and leaves no user authenticated.
            form.Invoke(new Action(() => { Assert.Equal("", Field<TextBox>("passwordTextBox").Text); form.Close(); }));
            ui.Join(5000);
            Assert.False(UserManager.IsAuthenticated);
        }

        [Fact]
        public void RememberedCredentialsSplitOnTheFirstColonOnly()
        {
            // The stored pair splits at the first colon only, so the password keeps its colon; the
            // setting is reset afterwards.
            SecureSettings.SetEncrypted("LoginForm.RememberedCredentials", "bob:pa:ss");
            try
            {
                using (var form = new LoginForm())
                {
                    TextBox Box(string name) => (TextBox)typeof(LoginForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    Assert.Equal("bob", Box("usernameTextBox").Text);
                    Assert.Equal("pa:ss", Box("passwordTextBox").Text);
                }
            }
            finally { SecureSettings.SetEncrypted("LoginForm.RememberedCredentials", ""); }
        }

        [Fact]
        public void SessionIsInvalidHereAndLogoutClearsTheUser()
        {
            Assert.False(UserManager.IsSessionValid("alice", "dev"));
            Assert.Equal(new[] { "/api/license/validate-session.php" }, Paths());
            UserManager.Logout();
            Assert.Null(UserManager.CurrentUsername);
        }

        [Fact]
        public void KeyEncryptionChecksTheKeyFormatBeforeAskingTheServer()
        {
            // A key with a space and a '!' fails the letters-and-digits check before any request;
            // a valid key sends username and api_key and is refused.
            var c = Host.Solve(new RenroVo.JMComponent(), "alice", "bad key!", 42);
            Assert.Equal(new object[] { "密钥只能是数字和字母" }, Host.Out(c, 0));
            Assert.Empty(Paths());
            Host.Solve(c, "alice", "Key123", 42);
            Assert.Equal(new object[] { "身份验证失败，请联系插件作者" }, Host.Out(c, 0));
            var sent = server.Requests.Single().Value;
            Assert.Equal(new[] { "alice", "Key123" }, new[] { sent["username"], sent["api_key"] });
        }

        [Fact]
        public void MacEncryptionAsksOncePerSerial()
        {
            var c = Host.Solve(new RenroVo.JMEncryptionComponent(), "SN-1", 42);
            Assert.Contains("验证失败，请检查序列号和授权的MAC地址", Host.Messages(c, GH_RuntimeMessageLevel.Error));
            Assert.Empty(Host.Out(c, 0));
            Assert.Equal(DeviceId.GetDeviceId(), server.Requests.Single().Value["mac_address"]);
            // The same serial with a new second input sends nothing; a new serial asks again.
            Host.Solve(c, "SN-1", 43);
            Assert.Single(Paths());
            Host.Solve(c, "SN-2", 43);
            Assert.Equal(2, Paths().Length);
        }

        [Fact]
        public void ApiAnswersAreReadFromTheirJson()
        {
            // Data values read as booleans: true and 1 give true, "0" and a missing key give
            // false; a body that is not JSON gives Success false and a null Message.
            var r = ApiClient.Parse("{\"success\":true,\"message\":\"ok\",\"data\":{\"valid\":true,\"activated\":\"0\",\"n\":1}}");
            Assert.True(r.Success);
            Assert.Equal("ok", r.Message);
            Assert.True(ApiClient.GetDataBool(r, "valid"));
            Assert.False(ApiClient.GetDataBool(r, "activated"));
            Assert.True(ApiClient.GetDataBool(r, "n"));
            Assert.False(ApiClient.GetDataBool(r, "missing"));
            var bad = ApiClient.Parse("<html>502</html>");
            Assert.False(bad.Success);
            Assert.Null(bad.Message);
            Assert.False(ApiClient.GetDataBool(bad, "valid"));
        }
    }
}
