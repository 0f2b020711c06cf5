/*
 * Modal serial prompt: Activate copies the text box into EnteredSerial and closes with OK, while
 * Cancel closes with Cancel.
 */
using System.Drawing;
using System.Windows.Forms;

namespace QuateTia
{
    public partial class LicenseActivationForm : Form
    {
        public string EnteredSerial { get; private set; }

        public LicenseActivationForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "插件授权激活";
            this.Size = new Size(300, 180);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // 创建标签
            Label label = new Label();
            label.Text = "请输入序列号进行激活：";
            label.Location = new Point(20, 20);
            label.Size = new Size(250, 20);
            this.Controls.Add(label);

            // 创建文本框
            TextBox textBox = new TextBox();
            textBox.Location = new Point(20, 50);
            textBox.Size = new Size(200, 20);
            this.Controls.Add(textBox);

            // 创建激活按钮
            Button btnActivate = new Button();
            btnActivate.Text = "激活";
            btnActivate.Location = new Point(20, 80);
            btnActivate.Size = new Size(100, 30);
            btnActivate.Click += (sender, e) =>
            {
                EnteredSerial = textBox.Text;
                DialogResult = DialogResult.OK;
                this.Close();
            };
            this.Controls.Add(btnActivate);

            // 创建取消按钮
            Button btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.Location = new Point(130, 80);
            btnCancel.Size = new Size(100, 30);
            btnCancel.Click += (sender, e) =>
            {
                DialogResult = DialogResult.Cancel;
                this.Close();
            };
            this.Controls.Add(btnCancel);
        }
    }
}
