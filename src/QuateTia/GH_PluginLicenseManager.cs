/*
 * Decides whether this machine is licensed by asking the server whether its device id is
 * activated, and offers serial activation when it is not. InitializeAsync lets at most one check
 * run at a time through a lock-guarded shared task. InitializeInternalAsync sets the static
 * _isLicensed and _isInitialized flags and rewrites the temp cache file. It then either starts the
 * heartbeat or opens the activation dialog on its own STA thread. The serial from the dialog goes
 * to ActivateSerialAsync, which sets _isLicensed to true on success. IsLicensed and
 * IsLicensedAsync start initialization on first use and afterwards just return the flag.
 */
using System.IO;
using Grasshopper.Kernel;
using System;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Threading.Tasks;
using SELTETEC.Services;
using Grasshopper.Kernel.Special;


namespace QuateTia
{
    public static class GH_PluginLicenseManager
    {
        /// <summary>
		/// 默认日志方法。
		/// </summary>
		/// <param name="message">日志消息。</param>
		/// <param name="logLevel">日志等级（1=错误，2=警告，3=调试）。</param>
        private static void DefaultLogger(string message, int logLevel)
        {
            Console.WriteLine($"[LogLevel {logLevel}] {message}");
        }
        // 定义日志委托

        public static Action<string, int> LogAction { get; set; } = DefaultLogger;
        /// <summary>
        /// State shared by all callers. _isLicensed holds the latest verdict. _isInitialized stops
        /// further checks once a run has ended, whether it succeeded or failed. _initializationTask
        /// holds a run in progress so that concurrent callers join it.
        /// </summary>
        private static bool _isLicensed = false;
        private static bool _isInitialized = false; // 标记是否已经初始化
        private static Task _initializationTask = null; // 缓存初始化任务
        private static readonly object InitLock = new object();

        // 获取缓存文件的绝对路径
        private static string GetCacheFilePath()
        {
            // 使用系统临时目录存储授权状态缓存
            return Path.Combine(Path.GetTempPath(), "QuateTia_LicenseCache.tmp");
        }

        /// <summary>
        /// 初始化许可证检查
        /// </summary>
        public static async Task InitializeAsync()
        {
            // A caller arriving while initialisation runs waits on the same task instead of
            // starting a second server check. The check and the store are one step under the
            // lock, so two callers arriving together cannot both start a check.
            Task pending = null;
            // Calling InitializeInternalAsync inside the lock runs its synchronous first part
            // while the lock is held, up to the first await that does not complete at once.
            lock (InitLock)
            {
                if (!_isInitialized && _initializationTask == null)
                {
                    _initializationTask = pending = InitializeInternalAsync();
                }
            }
            // A null pending means this caller started nothing: either initialization has already
            // finished or another caller's run is in progress. Exceptions from that shared run
            // reach these waiters, while the starting caller below logs them instead.
            if (pending == null)
            {
                // 如果已经初始化或正在初始化，等待完成
                var running = _initializationTask;
                if (running != null)
                {
                    await running;
                }
                return;
            }

            try
            {
                await pending;
            }
            catch (Exception ex)
            {
                LogAction($"许可证初始化发生异常: {ex.Message}", 1);
            }
        }
        
        /// <summary>
        /// 内部异步初始化方法
        /// </summary>
        private static async Task InitializeInternalAsync()
        {
            try
            {
                // Only the existence of the cache file selects the branch; its content is never
                // read here. Both branches make the same server check. They differ only in that an
                // existing file is not rewritten after a positive answer.
                string cacheFilePath = GetCacheFilePath();

                // 判断缓存文件是否存在
                if (File.Exists(cacheFilePath))
                {
                    // 检查MAC地址是否已激活
                    string currentMac = DeviceId.GetDeviceId();
                    // A network failure makes the check return false, so being offline leads to
                    // the not-activated path and the activation dialog.
                    bool isMacActivated = await CheckMacAddressActivatedAsync(currentMac);

                    if (isMacActivated)
                    {
                        LogAction("当前设备已在数据库中激活", 3);
                        _isLicensed = true;
                        HeartbeatService.Start();
                    }
                    else
                    {
                        // ShowLicenseFormAsync only starts the dialog thread and returns. The
                        // awaited Task.Run therefore completes before the user answers, and
                        // initialization ends with _isLicensed still false unless activation
                        // succeeds later.
                        LogAction("设备未在数据库中激活，需要激活", 2);
                        _isLicensed = false;
                        // 更新缓存文件以确保其反映正确状态
                        await UpdateCacheFileAsync(false);
                        // 显示授权窗口
                        await Task.Run(() => ShowLicenseFormAsync()); // 使用Task.Run来确保异步执行
                    }
                }
                else
                {
                    // 缓存文件不存在，检查MAC地址数据库状态，若在数据库中存在则创建缓存文件，否则显示授权窗口
                    string currentMac = DeviceId.GetDeviceId();
                    bool isMacActivated = await CheckMacAddressActivatedAsync(currentMac);

                    if (isMacActivated)
                    {
                        LogAction("当前设备已在数据库中激活，创建缓存", 3);
                        _isLicensed = true;
                        // 创建缓存文件
                        await UpdateCacheFileAsync(true);
                        HeartbeatService.Start();
                    }
                    else
                    {
                        LogAction("设备未在数据库中激活，显示激活窗口", 2);
                        _isLicensed = false;
                        // 更新缓存文件以确保其反映正确状态
                        await UpdateCacheFileAsync(false);
                        // 显示授权窗口
                        await Task.Run(() => ShowLicenseFormAsync()); // 使用Task.Run来确保异步执行
                    }
                }

                // Set on both the normal and the exception path. The finally clears
                // _initializationTask, so after a run ends only this flag keeps another check from
                // starting.
                _isInitialized = true; // 标记为已初始化
            }
            catch (Exception ex)
            {
                LogAction($"许可证初始化发生异常: {ex.Message}", 1);
                // On any failure the machine is treated as unlicensed, the cache records that, and
                // the dialog is offered. The run is then marked done before rethrowing, so callers
                // do not retry.
                _isLicensed = false;
                // 更新缓存文件以确保其反映错误状态
                await UpdateCacheFileAsync(false);
                await Task.Run(() => ShowLicenseFormAsync()); // 使用Task.Run来确保异步执行
                _isInitialized = true; // 异常情况下也标记为不重复初始化
                throw; // 重新抛出异常以让调用者知道发生了错误
            }
            finally
            {
                // 清空任务缓存
                _initializationTask = null;
            }
        }
        


        /// <summary>
        /// 读取文件内容
        /// </summary>
        private static async Task<string> ReadFileAsync(string filePath)
        {
            using (var reader = new StreamReader(filePath))
            {
                return (await reader.ReadToEndAsync()).Trim();
            }
        }
        
        /// <summary>
        /// 检查MAC地址是否在数据库中且已激活
        /// </summary>
        private static async Task<bool> CheckMacAddressActivatedAsync(string macAddress)
        {
            // An empty device id counts as not activated, and the server is not contacted.
            if (string.IsNullOrEmpty(macAddress))
            {
                return false;
            }

            try
            {
                var postData = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "mac_address", macAddress }
                };

                var result = await ApiClient.PostAsync("api/license/check-device.php", postData);
                // The device counts as activated only when the request succeeds and the response's
                // activated field is true. Anything else, including an exception, gives false.
                return result.Success && ApiClient.GetDataBool(result, "activated");
            }
            catch (Exception ex)
            {
                LogAction($"检查MAC地址激活状态时发生错误: {ex.Message}", 1);
                return false;
            }
        }

        /// <summary>
        /// 同步方式检查授权状态
        /// </summary>
        public static bool IsLicensed()
        {
            // 确保已初始化
            if (!_isInitialized)
            {
                // Runs initialization on a pool thread and blocks on it, so the awaits inside
                // never need to resume on the calling thread, which Wait keeps busy.
                Task.Run(async () => await InitializeAsync()).Wait();
            }
            return _isLicensed;
        }

        /// <summary>
        /// 异步方式检查授权状态
        /// </summary>
        public static async Task<bool> IsLicensedAsync()
        {
            // 确保已初始化
            if (!_isInitialized)
            {
                await InitializeAsync();
            }
            return _isLicensed;
        }

        /// <summary>
        /// 显示授权窗口
        /// </summary>
        public static void ShowLicenseFormAsync()
        {
            try
            {
                // 使用新的STA线程来创建和显示窗体，避免跨线程访问问题
                var thread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        using (var licenseForm = new LicenseActivationForm())
                        {
                            // On OK the dialog thread blocks until activation and its message
                            // boxes finish. On cancel nothing further runs and _isLicensed keeps
                            // its value.
                            if (licenseForm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            {
                                // 确保在同步线程中处理结果
                                Task.Run(async () => await ActivateSerialAsync(licenseForm.EnteredSerial)).Wait();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogAction($"显示许可证激活窗体时发生错误: {ex.Message}", 1);
                        System.Windows.Forms.MessageBox.Show($"显示激活窗口失败，请重试",
                            "错误",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Error);
                    }
                });
                // Windows Forms dialogs need a single-threaded apartment. The thread is started
                // and not joined, so this method returns before the dialog closes.
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
            }
            catch (Exception ex)
            {
                LogAction($"显示许可证激活窗体时发生错误: {ex.Message}", 1);
                System.Windows.Forms.MessageBox.Show($"显示激活窗口失败，请重试",
                    "错误",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        public static async Task ActivateSerialAsync(string serial)
        {
            // A blank or whitespace-only serial stops here with a warning, and no request is sent.
            if (string.IsNullOrWhiteSpace(serial))
            {
                System.Windows.Forms.MessageBox.Show("序列号不能为空", "激活失败",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // 获取当前设备ID
            string macAddress = DeviceId.GetDeviceId();
            string computerName = Environment.MachineName;

            try
            {
                // The serial is sent trimmed and uppercased, together with the device id and the
                // machine name. SaveLicense below stores the text as it was entered.
                var postData = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "serial_number", serial.Trim().ToUpper() },
                    { "mac_address", macAddress },
                    { "computer_name", computerName }
                };

                var result = await ApiClient.PostAsync("api/license/activate.php", postData);

                // Success stores the serial, sets _isLicensed, marks the cache Licensed and starts
                // the heartbeat. A failed request leaves all licensing state as it was.
                if (result.Success)
                {
                    // 保存授权状态到本地文件
                    SaveLicense(serial);
                    _isLicensed = true;
                    // 同步更新缓存文件
                    await UpdateCacheFileAsync(true);
                    HeartbeatService.Start();
                    System.Windows.Forms.MessageBox.Show("激活成功！插件已授权。", "成功",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                }
                else
                {
                    string errorMessage = result.Message;
                    System.Windows.Forms.MessageBox.Show(errorMessage ?? "激活失败，序列号可能已被使用。", "激活失败",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                LogAction($"激活序列号时发生错误: {ex.Message}", 1);
                System.Windows.Forms.MessageBox.Show($"激活发生错误，请检查网络连接后重试", "激活失败",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 更新缓存文件（写入Licensed或NotLicensed）
        /// </summary>
        private static async Task UpdateCacheFileAsync(bool isLicensed)
        {
            try
            {
                string cacheFilePath = GetCacheFilePath();
                // The file is opened with append set to false, so each call replaces its whole
                // content with one word. Write errors are only logged, so callers carry on whether
                // or not the cache was updated.
                using (var writer = new StreamWriter(cacheFilePath, false)) // false表示覆盖写入
                {
                    await writer.WriteAsync(isLicensed ? "Licensed" : "NotLicensed");
                }
            }
            catch (Exception ex)
            {
                LogAction($"更新缓存文件时发生错误: {ex.Message}", 1);
            }
        }

        /// <summary>
        /// 保存授权状态到本地设置文件
        /// </summary>
        private static void SaveLicense(string serial)
        {
            SecureSettings.SetEncrypted("GH_Plugin.LicenseSerial", serial);
        }

        /// <summary>
        /// 从本地设置文件加载保存的序列号
        /// </summary>
        private static string LoadSavedSerial()
        {
            return SecureSettings.GetEncrypted("GH_Plugin.LicenseSerial", string.Empty);
        }
    }
}
