using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZalmeTro.Guest.UI;

/// <summary>
/// 원격 운영 프로그램처럼 준비완료를 깔끔하게 보여주는 상태창.
/// </summary>
public sealed class TrayStatusForm : Form
{
    private readonly Panel containerPanel;
    private readonly Panel accentBar;
    private readonly Panel contentPanel;
    private readonly Panel headerPanel;
    private readonly PictureBox iconBox;
    private readonly Label brandLabel;
    private readonly Label closeLabel;
    private readonly Label titleLabel;
    private readonly Label detailsLabel;
    private const int CornerRadius = 14;

    public event Action? Clicked;

    public TrayStatusForm()
    {
        base.DoubleBuffered = true;
        base.AutoScaleMode = AutoScaleMode.Dpi;
        containerPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(17, 19, 23)
        };
        accentBar = new Panel
        {
            Dock = DockStyle.Left,
            Width = 5,
            BackColor = Color.FromArgb(246, 183, 60)
        };
        contentPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(18, 14, 18, 14),
            BackColor = Color.FromArgb(17, 19, 23)
        };
        headerPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 26
        };
        iconBox = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.CenterImage,
            Width = 18,
            Height = 18,
            Left = 0,
            Top = 2
        };
        brandLabel = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Consolas", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(116, 123, 134),
            Padding = new Padding(24, 0, 0, 0),
            Text = "CALLENO"
        };
        closeLabel = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Right,
            Width = 24,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            ForeColor = Color.FromArgb(184, 192, 204),
            Text = "×",
            Cursor = Cursors.Hand
        };
        titleLabel = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 34,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = Color.FromArgb(246, 248, 251),
            Padding = new Padding(0, 8, 0, 0),
            AutoEllipsis = true,
            UseCompatibleTextRendering = true
        };
        detailsLabel = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopLeft,
            Font = new Font("Consolas", 9f, FontStyle.Regular),
            ForeColor = Color.FromArgb(184, 192, 204),
            Padding = new Padding(0, 2, 0, 0),
            AutoEllipsis = true,
            UseCompatibleTextRendering = true
        };
        this.InitializeLayout();
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams createParams = base.CreateParams;
            createParams.ExStyle = createParams.ExStyle | 0x80 | 0x8000000;
            createParams.ClassStyle |= 131072;
            return createParams;
        }
    }

    private void InitializeLayout()
    {
        this.Text = string.Empty;
        base.FormBorderStyle = FormBorderStyle.None;
        base.ShowInTaskbar = false;
        base.TopMost = true;
        this.BackColor = Color.FromArgb(40, 45, 53);
        base.Padding = new Padding(1);
        base.Size = new Size(420, 132);
        base.StartPosition = FormStartPosition.Manual;
        headerPanel.Controls.Add(brandLabel);
        headerPanel.Controls.Add(closeLabel);
        headerPanel.Controls.Add(iconBox);
        contentPanel.Controls.Add(detailsLabel);
        contentPanel.Controls.Add(titleLabel);
        contentPanel.Controls.Add(headerPanel);
        containerPanel.Controls.Add(contentPanel);
        containerPanel.Controls.Add(accentBar);
        base.Controls.Add(containerPanel);
        iconBox.Image = LoadAppIcon();
        base.Click += OnAnyClick;
        containerPanel.Click += OnAnyClick;
        accentBar.Click += OnAnyClick;
        contentPanel.Click += OnAnyClick;
        headerPanel.Click += OnAnyClick;
        brandLabel.Click += OnAnyClick;
        iconBox.Click += OnAnyClick;
        titleLabel.Click += OnAnyClick;
        detailsLabel.Click += OnAnyClick;
        closeLabel.Click += OnCloseClick;
        closeLabel.MouseEnter += OnCloseMouseEnter;
        closeLabel.MouseLeave += OnCloseMouseLeave;
        base.FormClosing += OnFormClosing;
        this.ApplyRoundedRegion();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        this.ApplyRoundedRegion();
    }

    private void ApplyRoundedRegion()
    {
        try
        {
            if (base.Width <= 0 || base.Height <= 0)
            {
                return;
            }
            using GraphicsPath graphicsPath = new GraphicsPath();
            Rectangle rectangle = new Rectangle(0, 0, base.Width, base.Height);
            graphicsPath.AddArc(rectangle.X, rectangle.Y, CornerRadius, CornerRadius, 180f, 90f);
            graphicsPath.AddArc(rectangle.Right - CornerRadius, rectangle.Y, CornerRadius, CornerRadius, 270f, 90f);
            graphicsPath.AddArc(rectangle.Right - CornerRadius, rectangle.Bottom - CornerRadius, CornerRadius, CornerRadius, 0f, 90f);
            graphicsPath.AddArc(rectangle.X, rectangle.Bottom - CornerRadius, CornerRadius, CornerRadius, 90f, 90f);
            graphicsPath.CloseFigure();
            base.Region = new Region(graphicsPath);
        }
        catch
        {
        }
    }

    private static Bitmap? LoadAppIcon()
    {
        try
        {
            using Icon? icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            return icon?.ToBitmap();
        }
        catch
        {
            return null;
        }
    }

    public void SetStatus(string title, string details)
    {
        titleLabel.Text = title ?? string.Empty;
        detailsLabel.Text = details ?? string.Empty;
    }

    public void ShowNearTray()
    {
        Rectangle r = Screen.PrimaryScreen?.WorkingArea ?? Screen.GetWorkingArea(this);
        base.Location = new Point(
            Math.Max(r.Left, r.Right - base.Width - 10), 
            Math.Max(r.Top, r.Bottom - base.Height - 74));
        if (!base.Visible)
        {
            base.Show();
        }
    }

    private void OnAnyClick(object? sender, EventArgs e)
    {
        Clicked?.Invoke();
    }

    private void OnCloseClick(object? sender, EventArgs e)
    {
        base.Hide();
    }

    private void OnCloseMouseEnter(object? sender, EventArgs e)
    {
        closeLabel.ForeColor = Color.FromArgb(246, 183, 60);
    }

    private void OnCloseMouseLeave(object? sender, EventArgs e)
    {
        closeLabel.ForeColor = Color.FromArgb(184, 192, 204);
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            base.Hide();
        }
    }
}
