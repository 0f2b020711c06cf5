/*
 * Holds the signed-in user in static properties and calls the login and session endpoints through
 * blocking calls on ApiClient.PostAsync. TryLogin sets the three properties only on success, and
 * Logout clears them.
 */
using System;
using System.Collections.Generic;
using SELTETEC.Services;

/// <summary>
/// 用户管理类
/// </summary>
public static class UserManager
{
    /// <summary>
    /// 获取用户是否已经认证。
    /// </summary>
    public static bool IsAuthenticated { get; private set; }

    /// <summary>
    /// 获取当前用户名。
    /// </summary>
    public static string CurrentUsername { get; private set; }

    /// <summary>
    /// 获取当前设备ID。
    /// </summary>
    public static string CurrentDeviceId { get; private set; }

    /// <summary>
    /// 尝试登录。
    /// </summary>
    /// <param name="username">用户名。</param>
    /// <param name="password">密码。</param>
    /// <param name="deviceId">设备ID。</param>
    /// <returns>登录结果消息。</returns>
    public static string TryLogin(string username, string password, string deviceId)
    {
        try
        {
            var postData = new Dictionary<string, string>
            {
                { "username", username },
                { "password", password },
                { "device_id", deviceId }
            };
            // GetAwaiter().GetResult() blocks the calling thread until the post finishes and
            // rethrows its exception unwrapped. LoginForm calls this from a pool thread.
            var result = ApiClient.PostAsync("api/license/login.php", postData).GetAwaiter().GetResult();
            if (result.Success)
            {
                IsAuthenticated = true;
                CurrentUsername = username;
                CurrentDeviceId = deviceId;
                // LoginForm treats exactly this text as success, leading space included.
                return " 成功";
            }
            // A failed login or an exception leaves in place the properties from any earlier
            // successful login.
            return result.Message ?? "登录失败";
        }
        catch (Exception ex)
        {
            Console.WriteLine("登录异常: " + ex.Message);
            return "登录过程中发生异常，请检查网络连接。";
        }
    }

    /// <summary>
    /// 检查会话是否有效。
    /// </summary>
    /// <param name="username">用户名。</param>
    /// <param name="deviceId">设备ID。</param>
    /// <returns>如果会话有效，返回 true；否则返回 false。</returns>
    public static bool IsSessionValid(string username, string deviceId)
    {
        try
        {
            var postData = new Dictionary<string, string>
            {
                { "username", username },
                { "device_id", deviceId }
            };
            var result = ApiClient.PostAsync("api/license/validate-session.php", postData).GetAwaiter().GetResult();
            // The session counts as valid only when the request succeeds and the response's valid
            // field is true; any exception gives false.
            return result.Success && ApiClient.GetDataBool(result, "valid");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 注销。
    /// </summary>
    public static void Logout()
    {
        IsAuthenticated = false;
        CurrentUsername = null;
        CurrentDeviceId = null;
    }
}
