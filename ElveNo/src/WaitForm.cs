/*
 * Borderless, fixed 422×186 splash window, centered and kept off the taskbar, with a stretched
 * background image and a small picture; Main shows it during startup checks.
 */
namespace Nexus;

using System.ComponentModel;

public class WaitForm : Form
{
    private IContainer components = null;
    private PictureBox pictureBox1;

    public WaitForm()
    {
        this.InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && this.components != null)
            this.components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(WaitForm));
        this.pictureBox1 = new PictureBox();
        ((ISupportInitialize)this.pictureBox1).BeginInit();
        this.SuspendLayout();
        this.pictureBox1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        this.pictureBox1.BackColor = Color.Transparent;
        this.pictureBox1.ErrorImage = null;
        this.pictureBox1.Image = (Image)componentResourceManager.GetObject("pictureBox1.Image");
        this.pictureBox1.Location = new Point(171, 164);
        this.pictureBox1.Name = "pictureBox1";
        this.pictureBox1.Size = new Size(100, 20);
        this.pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
        this.pictureBox1.TabIndex = 0;
        this.pictureBox1.TabStop = false;
        this.AutoScaleMode = AutoScaleMode.None;
        this.BackColor = Color.White;
        this.BackgroundImage = (Image)componentResourceManager.GetObject("$this.BackgroundImage");
        this.BackgroundImageLayout = ImageLayout.Stretch;
        this.ClientSize = new Size(422, 186);
        this.ControlBox = false;
        this.Controls.Add(this.pictureBox1);
        this.DoubleBuffered = true;
        this.FormBorderStyle = FormBorderStyle.None;
        this.MaximizeBox = false;
        this.MaximumSize = new Size(422, 186);
        this.MinimizeBox = false;
        this.MinimumSize = new Size(422, 186);
        this.Name = nameof(WaitForm);
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.Text = "WaitForm";
        this.TransparencyKey = Color.Black;
        ((ISupportInitialize)this.pictureBox1).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
