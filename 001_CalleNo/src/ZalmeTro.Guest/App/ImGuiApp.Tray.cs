using System.Drawing;
using System.Windows.Forms;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.UI;

namespace ZalmeTro.Guest.App;

/// <summary>
/// The app lives in the tray: a NotifyIcon (open / exit menu, balloons) and the TrayStatusForm popup shown
/// near the tray when the window goes there. Clicking the icon, a balloon or the popup brings the window back.
/// </summary>
public sealed partial class ImGuiApp
{
    private const int TrayStatusVisibleMs = 6000;
    private const int TrayTextMaxLength = 63;
    private const string TrayReadyTitle = "준비 완료";
    private const string TrayReadyDetails = "트레이에서 실행 중입니다.\n클릭하면 창을 다시 엽니다.";

    private Icon? appIcon;
    private NotifyIcon? trayIcon;
    private ContextMenuStrip? trayMenu;
    private TrayStatusForm? trayStatusForm;
    private System.Windows.Forms.Timer? trayStatusTimer;

    private void LoadAppIcon()
    {
        try
        {
            appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch (Exception ex)
        {
            Log.Warning($"[ImGuiApp] App icon unavailable: {ex.Message}");
        }

        appIcon ??= (Icon)SystemIcons.Application.Clone();
    }

    private void CreateTrayIcon()
    {
        trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("열기", null, (_, _) => ShowWindowFromTray());
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add("종료", null, (_, _) => RequestExit("tray_menu"));

        trayIcon = new NotifyIcon
        {
            Icon = appIcon,
            ContextMenuStrip = trayMenu,
            Visible = true
        };
        UpdateTrayText();
        trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                ShowWindowFromTray();
            }
        };
        trayIcon.BalloonTipClicked += (_, _) => ShowWindowFromTray();

        trayStatusTimer = new System.Windows.Forms.Timer { Interval = TrayStatusVisibleMs };
        trayStatusTimer.Tick += (_, _) =>
        {
            trayStatusTimer.Stop();
            trayStatusForm?.Hide();
        };
    }

    private void UpdateTrayText()
    {
        if (trayIcon == null)
        {
            return;
        }

        string text = string.IsNullOrWhiteSpace(windowTitle) ? "CalleNo" : windowTitle;
        trayIcon.Text = text.Length > TrayTextMaxLength ? text.Substring(0, TrayTextMaxLength) : text;
    }

    private void RemoveTrayIcon()
    {
        trayStatusTimer?.Stop();
        if (trayIcon != null)
        {
            trayIcon.Visible = false;
            trayIcon.Dispose();
            trayIcon = null;
        }
    }

    /// <summary>
    /// Hides the window; the app keeps running in the tray and says so in the status popup.
    /// </summary>
    public void HideWindowToTray()
    {
        if (hwnd == IntPtr.Zero)
        {
            // Before Run: the app starts in the tray instead of showing the window.
            isHiddenToTray = true;
            return;
        }

        RunOnMainThread(() =>
        {
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            isHiddenToTray = true;
            UpdateCursorClip();
            ShowWindow(hwnd, SW_HIDE);
            Log.Info("[ImGuiApp] Window hidden to tray");
            ShowTrayStatus(TrayReadyTitle, TrayReadyDetails);
        });
    }

    public void ShowWindowFromTray()
    {
        RunOnMainThread(() =>
        {
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            trayStatusTimer?.Stop();
            trayStatusForm?.Hide();
            isHiddenToTray = false;
            if (resetToDefaultOnShow)
            {
                resetToDefaultOnShow = false;
                ShowWindow(hwnd, SW_SHOWNORMAL);
                MoveToDefaultRect();
            }
            else
            {
                ShowWindow(hwnd, IsIconic(hwnd) ? SW_RESTORE : SW_SHOW);
            }

            SetForegroundWindow(hwnd);
            UpdateCursorClip();
            RequestRender();
            Log.Info("[ImGuiApp] Window shown from tray");
        });
    }

    public void ShowTrayBalloon(string title, string text, ToolTipIcon icon, int timeoutMs)
    {
        RunOnMainThread(() =>
        {
            if (trayIcon == null)
            {
                return;
            }

            trayIcon.ShowBalloonTip(timeoutMs, title ?? string.Empty, text ?? string.Empty, icon);
        });
    }

    private void ShowTrayStatus(string title, string details)
    {
        try
        {
            if (trayStatusForm == null || trayStatusForm.IsDisposed)
            {
                trayStatusForm = new TrayStatusForm();
                trayStatusForm.Clicked += ShowWindowFromTray;
            }

            trayStatusForm.SetStatus(title, details);
            trayStatusForm.ShowNearTray();
            trayStatusTimer?.Stop();
            trayStatusTimer?.Start();
        }
        catch (Exception ex)
        {
            Log.Warning($"[ImGuiApp] Tray status popup failed: {ex.Message}");
        }
    }
}
