/*
 * Login dialog that checks a locally generated four-letter code before it sends the username,
 * password and device id to the server. The constructor builds the controls, which also fills in
 * remembered credentials and draws the first code, and then styles them. Clicking login verifies
 * the code and runs the blocking server login on a worker thread while a timer animates the button
 * text. On success it stores or clears the remembered credentials and closes with DialogResult.OK.
 * Clicking the code label draws a new code.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;

/// <summary>
/// 登录窗体
/// </summary>
public class LoginForm : Form
{
    private Label usernameLabel;
    private Label passwordLabel;
    private TextBox usernameTextBox;
    private TextBox passwordTextBox;
    private Button loginButton;
    private Button registerButton;
    private LinkLabel forgotPasswordLink;
    private CheckBox rememberMeCheckBox;
    private Label captchaLabel;
    private TextBox captchaTextBox;
    /// <summary>
    /// The code the user must type. It is replaced when the label is clicked, after a wrong code
    /// and after a failed login.
    /// </summary>
    private string currentCaptcha;

    /// <summary>
    /// Settings key that holds the remembered credentials as one "username:password" string, or an
    /// empty string once they are forgotten.
    /// </summary>
    private const string CREDENTIALS_KEY = "LoginForm.RememberedCredentials";
    private Timer loadingTimer;
    private int dotCount = 0;

    public LoginForm()
    {
        InitializeComponent();
        // ApplyStyles must run after InitializeComponent, because it only styles controls that are
        // already in the Controls collection.
        ApplyStyles();
        // 设置窗体图标，图标编译进 DLL，不依赖文件路径
        this.Icon = Icon.FromHandle(SELTETEC.Properties.Resources.draritra_logo24.GetHicon());
    }

    /// <summary>
    /// Places every control at a fixed position on a 420 x 310 form and wires the click handlers.
    /// It then fills in remembered credentials, draws the first code and creates the 500 ms timer
    /// that the login handler starts and stops.
    /// </summary>
    private void InitializeComponent()
    {
        // 构建UI界面
        this.usernameLabel = new Label();
        this.passwordLabel = new Label();
        this.usernameTextBox = new TextBox();
        this.passwordTextBox = new TextBox();
        this.loginButton = new Button();
        this.registerButton = new Button();
        this.forgotPasswordLink = new LinkLabel();
        this.rememberMeCheckBox = new CheckBox();
        this.captchaLabel = new Label();
        this.captchaTextBox = new TextBox();

        // usernameLabel
        this.usernameLabel.Text = "用户名:";
        this.usernameLabel.Location = new System.Drawing.Point(20, 20);
        this.usernameLabel.Size = new System.Drawing.Size(100, 20);

        // passwordLabel
        this.passwordLabel.Text = "密码:";
        this.passwordLabel.Location = new System.Drawing.Point(20, 60);
        this.passwordLabel.Size = new System.Drawing.Size(100, 20);

        // usernameTextBox
        this.usernameTextBox.Location = new System.Drawing.Point(130, 20);
        this.usernameTextBox.Size = new System.Drawing.Size(250, 25);

        // passwordTextBox
        this.passwordTextBox.Location = new System.Drawing.Point(130, 60);
        this.passwordTextBox.Size = new System.Drawing.Size(250, 25);
        this.passwordTextBox.PasswordChar = '*';

        // rememberMeCheckBox
        this.rememberMeCheckBox.Text = "记住密码";
        this.rememberMeCheckBox.Location = new System.Drawing.Point(130, 110);
        this.rememberMeCheckBox.Size = new System.Drawing.Size(250, 25);

        // captchaLabel
        this.captchaLabel.Text = "验证码:";
        this.captchaLabel.Location = new System.Drawing.Point(20, 140);
        this.captchaLabel.Size = new System.Drawing.Size(210, 20);

        // captchaTextBox
        this.captchaTextBox.Location = new System.Drawing.Point(240, 140);
        this.captchaTextBox.Size = new System.Drawing.Size(140, 25);

        // loginButton
        this.loginButton.Text = "登录";
        this.loginButton.Location = new System.Drawing.Point(130, 180);
        this.loginButton.Size = new System.Drawing.Size(100, 30);
        this.loginButton.Click += new EventHandler(LoginButton_Click);

        // registerButton
        this.registerButton.Text = "注册";
        this.registerButton.Location = new System.Drawing.Point(280, 180);
        this.registerButton.Size = new System.Drawing.Size(100, 30);
        this.registerButton.Click += new EventHandler(RegisterButton_Click);

        // forgotPasswordLink
        this.forgotPasswordLink.Text = "忘记密码?";
        this.forgotPasswordLink.Location = new System.Drawing.Point(130, 220);
        this.forgotPasswordLink.Size = new System.Drawing.Size(160, 20);
        this.forgotPasswordLink.Font = new Font(this.forgotPasswordLink.Font.FontFamily, 6, FontStyle.Regular);
        this.forgotPasswordLink.Click += new EventHandler(ForgotPasswordLink_Click);

        // LoginForm
        this.Text = "登录系统";
        this.StartPosition = FormStartPosition.CenterScreen;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Size = new System.Drawing.Size(420, 310);
        this.Controls.AddRange(new Control[] {
            usernameLabel, passwordLabel, usernameTextBox, passwordTextBox,
            rememberMeCheckBox, captchaLabel, captchaTextBox, loginButton, registerButton, forgotPasswordLink
        });

        // 添加点击事件处理程序，用于刷新验证码
        this.captchaLabel.Click += new EventHandler(CaptchaLabel_Click);

        LoadCredentialsIfRemembered();
        GenerateCaptcha();
        loadingTimer = new Timer();
        loadingTimer.Interval = 500; // 每0.5秒更新一次
        loadingTimer.Tick += LoadingTimer_Tick;
    }

    private void ApplyStyles()
    {
        // 设置窗口背景色
        this.BackColor = Color.LightGray;

        // 设置按钮样式
        foreach (Control control in this.Controls)
        {
            if (control is Button button)
            {
                button.BackColor = Color.LightSkyBlue;
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderSize = 0;
                button.FlatAppearance.MouseOverBackColor = Color.SteelBlue; // 悬停时改变颜色
                button.FlatAppearance.MouseDownBackColor = Color.SteelBlue; // 按下时改变颜色

                // 设置按钮形状为圆角矩形
                int cornerRadius = 3 * 3; // 调小圆角半径以确保可见效果
                // Four quarter arcs of diameter 9 at the corners, joined by CloseAllFigures, form
                // a rounded rectangle from the button's current size. Assigning it as Region clips
                // both drawing and clicks to that shape.
                GraphicsPath path = new GraphicsPath();
                path.AddArc(0, 0, cornerRadius, cornerRadius, 180, 90);
                path.AddArc(button.Width - cornerRadius, 0, cornerRadius, cornerRadius, 270, 90);
                path.AddArc(button.Width - cornerRadius, button.Height - cornerRadius, cornerRadius, cornerRadius, 0, 90);
                path.AddArc(0, button.Height - cornerRadius, cornerRadius, cornerRadius, 90, 90);
                path.CloseAllFigures();
                button.Region = new Region(path);
                path.Dispose();
            }
            else if (control is TextBox textBox)
            {
                textBox.BorderStyle = BorderStyle.FixedSingle;
                textBox.Font = new System.Drawing.Font("Arial", 10);
            }
            else if (control is Label label)
            {
                // LinkLabel derives from Label, so the forgot-password link also lands in this
                // branch and its 6 pt font is replaced with Arial 10. The check box matches no
                // branch and keeps its defaults.
                label.Font = new System.Drawing.Font("Arial", 10);
                label.ForeColor = Color.Black;
            }
        }
    }

    /// <summary>
    /// 注册账户按钮点击事件处理方法，打开注册页面。
    /// </summary>
    /// <param name="sender">事件发送者。</param>
    /// <param name="e">事件参数。</param>
    private void RegisterButton_Click(object sender, EventArgs e)
    {
        System.Diagnostics.Process.Start(@"http://portal.example"); // 打开授权申请页面
    }

    /// <summary>
    /// 忘记密码链接点击事件处理方法，打开密码恢复页面。
    /// </summary>
    /// <param name="sender">事件发送者。</param>
    /// <param name="e">事件参数。</param>
    private void ForgotPasswordLink_Click(object sender, EventArgs e)
    {
        System.Diagnostics.Process.Start(@"https://portal.example/recoverPassword.php"); // 打开密码恢复页面
    }

    /// <summary>
    /// 验证码标签点击事件处理方法，刷新验证码。
    /// </summary>
    /// <param name="sender">事件发送者。</param>
    /// <param name="e">事件参数。</param>
    private void CaptchaLabel_Click(object sender, EventArgs e)
    {
        GenerateCaptcha();
    }

    /// <summary>
    /// 登录按钮点击事件处理方法，处理登录逻辑并验证用户输入。
    /// </summary>
    /// <param name="sender">事件发送者。</param>
    /// <param name="e">事件参数。</param>
    private async void LoginButton_Click(object sender, EventArgs e)
    {
        // Typed text is uppercased before the comparison, so case does not matter; the generated
        // code holds only capitals.
        if (captchaTextBox.Text.ToUpper() != currentCaptcha)
        {
            MessageBox.Show("验证码错误，请重新输入！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            GenerateCaptcha();
            captchaTextBox.Clear();
            captchaTextBox.Focus();
            return;
        }

        // Disabling the button stops a second click from starting another login while this one is
        // pending.
        loginButton.Enabled = false;
        loadingTimer.Start();

        var deviceId = SELTETEC.Services.DeviceId.GetDeviceId();
        // TryLogin blocks on its network call, so it runs on a pool thread. After the await,
        // execution resumes on the UI thread, where the controls can be touched.
        string result = await Task.Run(() =>
        {
            return UserManager.TryLogin(usernameTextBox.Text, passwordTextBox.Text, deviceId);
        });

        loadingTimer.Stop();
        loginButton.Enabled = true;   // 启用按钮
        loginButton.Text = "登录"; // 恢复按钮文本

        // The text must match exactly the success string that UserManager.TryLogin returns,
        // including its leading space. Any other text is shown as the failure reason.
        if (result == " 成功")
        {
            // 登录成功
            MessageBox.Show(result, "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);

            if (rememberMeCheckBox.Checked)
            {
                SaveCredentials(usernameTextBox.Text, passwordTextBox.Text);
            }
            else
            {
                // Unticked: credentials saved before are forgotten, so they are not filled in again.
                SELTETEC.Services.SecureSettings.SetEncrypted(CREDENTIALS_KEY, string.Empty);
            }

            DialogResult = DialogResult.OK;
            Close();
        }
        else
        {
            MessageBox.Show(result, "登录失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            passwordTextBox.Clear();
            GenerateCaptcha();
        }
    }

    /// <summary>
    /// 登录按钮加载定时器事件处理方法，用于显示登录动画。
    /// </summary>
    /// <param name="sender">事件发送者。</param>
    /// <param name="e">事件参数。</param>
    private void LoadingTimer_Tick(object sender, EventArgs e)
    {
        // Ticks run on the UI thread every 500 ms. As dotCount goes 1, 2, 3, 0, the button reads
        // 登录中., 登录中.., 登录中... and then 登录中 with no dots.
        dotCount = (dotCount + 1) % 4; // 循环更新点数（0, 1, 2, 3）
        loginButton.Text = "登录中" + new string('.', dotCount); // 动态生成点
    }

    /// <summary>
    /// 保存登录凭据（用户名和密码）到安全存储中。
    /// </summary>
    /// <param name="username">用户名。</param>
    /// <param name="password">密码。</param>
	private void SaveCredentials(string username, string password)
	{
		try
		{
			// Username and password are joined with a colon. LoadCredentialsIfRemembered splits at
			// the first colon only, so a password that contains colons comes back whole.
			string credentials = $"{username}:{password}";
			SELTETEC.Services.SecureSettings.SetEncrypted(CREDENTIALS_KEY, credentials);
		}
		catch
		{
			MessageBox.Show("保存凭据时出错，请重试", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}

    /// <summary>
    /// 加载之前记住的登录凭据（用户名和密码）。
    /// </summary>
    private void LoadCredentialsIfRemembered()
    {
        try
        {
            string savedCredentials = SELTETEC.Services.SecureSettings.GetEncrypted(CREDENTIALS_KEY, string.Empty);
            // An empty value, as written when remember-me was unticked, leaves the fields blank. A
            // value without a colon is ignored too.
            if (!string.IsNullOrEmpty(savedCredentials))
            {
                string[] parts = savedCredentials.Split(new[] { ':' }, 2);
                if (parts.Length == 2)
                {
                    usernameTextBox.Text = parts[0];
                    passwordTextBox.Text = parts[1];
                    rememberMeCheckBox.Checked = true;
                }
            }
        }
        catch
        {
            MessageBox.Show("加载凭据时出错，请重试", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// 生成并显示验证码。
    /// </summary>
    private void GenerateCaptcha()
    {
        Random random = new Random();
        currentCaptcha = "";
        for (int i = 0; i < 4; i++)
        {
            // The upper bound of Random.Next is exclusive, so each of the four characters is a
            // letter from A to Z, for example "QXKB".
            currentCaptcha += ((char)random.Next(65, 91)).ToString(); // 生成大写字母
        }
        captchaLabel.Text = "验证码: " + currentCaptcha;
    }

    /// <summary>
    /// 释放托管资源。
    /// </summary>
    /// <param name="disposing">是否释放托管资源。</param>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
    }
}
