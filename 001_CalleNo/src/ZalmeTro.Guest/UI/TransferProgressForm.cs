using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalmeTro.Guest.UI
{
    /// <summary>
    /// 파일 전송 진행 상황을 표시하는 Windows Forms 다이얼로그
    /// </summary>
    public class TransferProgressForm : Form
    {
        private ProgressBar progressBar;
        private Label lblStatus;
        private Label lblFileName;
        private Label lblSpeed;
        private Button btnCancel;
        private long totalBytes;
        private long transferredBytes;
        private DateTime startTime;
        private bool isCancelled;
        private DateTime lastUpdateTime;
        private const int PROGRESS_UPDATE_INTERVAL_MS = 100; // 진행률 업데이트 최소 간격 (milliseconds)
        
        public bool IsCancelled => isCancelled;

        // 취소 버튼 클릭 시 발생 (진행 중인 전송을 즉시 중단)
        public event Action CancelRequested;
        
        public TransferProgressForm()
        {
            InitializeComponent();
            this.startTime = DateTime.UtcNow;
            this.lastUpdateTime = DateTime.UtcNow;
        }
        
        private void InitializeComponent()
        {
            this.Text = "파일 전송 중";
            this.Size = new Size(480, 200);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(8, 9, 11);
            this.ForeColor = Color.FromArgb(246, 248, 251);
            
            // 파일명 레이블
            lblFileName = new Label
            {
                Location = new Point(20, 20),
                Size = new Size(440, 25),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.FromArgb(246, 248, 251),
                Text = "파일 준비 중..."
            };
            
            // 상태 레이블
            lblStatus = new Label
            {
                Location = new Point(20, 50),
                Size = new Size(440, 20),
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(184, 192, 204),
                Text = "0 / 0 MB"
            };
            
            // 진행 바
            progressBar = new ProgressBar
            {
                Location = new Point(20, 80),
                Size = new Size(440, 30),
                Style = ProgressBarStyle.Continuous,
                Minimum = 0,
                Maximum = 100
            };
            
            // 속도 레이블
            lblSpeed = new Label
            {
                Location = new Point(20, 115),
                Size = new Size(440, 20),
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(184, 192, 204),
                Text = "속도: 0 MB/s"
            };
            
            // 취소 버튼
            btnCancel = new Button
            {
                Location = new Point(190, 140),
                Size = new Size(100, 30),
                Text = "취소",
                Font = new Font("Segoe UI", 9),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(17, 19, 23),
                ForeColor = Color.FromArgb(246, 183, 60)
            };
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(246, 183, 60);
            btnCancel.Click += BtnCancel_Click;
            
            this.Controls.Add(lblFileName);
            this.Controls.Add(lblStatus);
            this.Controls.Add(progressBar);
            this.Controls.Add(lblSpeed);
            this.Controls.Add(btnCancel);
        }
        
        public void SetFileName(string fileName)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() => SetFileName(fileName)));
                    return;
                }
                
                lblFileName.Text = fileName;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TransferProgressForm] SetFileName error: {ex.Message}");
            }
        }
        
        public void SetTotalBytes(long totalBytes)
        {
            try
            {
                this.totalBytes = totalBytes;
                this.transferredBytes = 0;
                this.startTime = DateTime.UtcNow; // 전송 시작 시간 초기화
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TransferProgressForm] SetTotalBytes error: {ex.Message}");
            }
        }
        
        public void UpdateProgress(long transferredBytes)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() => UpdateProgress(transferredBytes)));
                    return;
                }
                
                this.transferredBytes = transferredBytes; // 항상 실제 값 저장
                
                // 일정 간격으로만 UI 업데이트 (성능 최적화)
                DateTime now = DateTime.UtcNow;
                double msSinceLastUpdate = (now - lastUpdateTime).TotalMilliseconds;
                bool isComplete = transferredBytes >= totalBytes;
                
                if (msSinceLastUpdate < PROGRESS_UPDATE_INTERVAL_MS && !isComplete && lastUpdateTime != startTime)
                {
                    return; // too soon to update UI
                }
                
                // 마지막 UI 업데이트 시간 갱신
                lastUpdateTime = now;
                
                // 진행률 업데이트
                if (totalBytes > 0)
                {
                    int percentage = (int)((transferredBytes * 100) / totalBytes);
                    progressBar.Value = Math.Min(percentage, 100);
                }
                
                // 상태 레이블 업데이트
                double transferredMB = transferredBytes / (1024.0 * 1024.0);
                double totalMB = totalBytes / (1024.0 * 1024.0);
                lblStatus.Text = $"{transferredMB:F2} / {totalMB:F2} MB";
                
                // 속도 계산 (평균 MB/s)
                TimeSpan elapsed = DateTime.UtcNow - startTime;
                if (elapsed.TotalSeconds > 0)
                {
                    double speedMBps = (transferredBytes / (1024.0 * 1024.0)) / elapsed.TotalSeconds;
                    lblSpeed.Text = $"속도: {speedMBps:F2} MB/s";
                    
                    // 예상 남은 시간
                    if (speedMBps > 0 && transferredBytes < totalBytes)
                    {
                        double remainingMB = (totalBytes - transferredBytes) / (1024.0 * 1024.0);
                        double remainingSeconds = remainingMB / speedMBps;
                        TimeSpan remaining = TimeSpan.FromSeconds(remainingSeconds);
                        
                        if (remaining.TotalHours >= 1)
                            lblSpeed.Text += $" (남은 시간: {remaining.Hours}시간 {remaining.Minutes}분)";
                        else if (remaining.TotalMinutes >= 1)
                            lblSpeed.Text += $" (남은 시간: {remaining.Minutes}분{remaining.Seconds}초)";
                        else
                            lblSpeed.Text += $" (남은 시간: {remaining.Seconds}초)";
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TransferProgressForm] UpdateProgress error: {ex.Message}");
            }
        }
        
        public void Complete()
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(Complete));
                    return;
                }
                
                progressBar.Value = 100;
                lblStatus.Text = "전송 완료!";
                lblSpeed.Text = "";
                btnCancel.Text = "닫기";
                btnCancel.Enabled = true;
                
                // 1초 후 자동으로 닫기
                var timer = new System.Windows.Forms.Timer();
                timer.Interval = 1000;
                timer.Tick += (s, e) =>
                {
                    try
                    {
                        timer.Stop();
                        timer.Dispose();
                        this.Close();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[TransferProgressForm] Timer close error: {ex.Message}");
                    }
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TransferProgressForm] Complete error: {ex.Message}");
            }
        }
        
        public void SetError(string error)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() => SetError(error)));
                    return;
                }
                
                lblStatus.Text = "오류: " + error;
                lblStatus.ForeColor = Color.FromArgb(255, 100, 100);
                lblSpeed.Text = "";
                btnCancel.Text = "닫기";
                btnCancel.Enabled = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TransferProgressForm] SetError error: {ex.Message}");
            }
        }
        
        private void BtnCancel_Click(object? sender, EventArgs e)
        {
            isCancelled = true;
            btnCancel.Enabled = false;
            btnCancel.Text = "취소 중...";
            CancelRequested?.Invoke();
        }
    }
}
