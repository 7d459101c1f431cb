using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Network;

namespace ZalmeTro.Guest.Services;

/// <summary>
/// update.aaa 파일을 모니터링하여 data 폴더를 업데이트 패키지로 게이트웨이에 전송하는 서비스
/// </summary>
public class UpdateMonitorService : IDisposable
{
    /// <summary>
    /// May be null. In that case every trigger file is consumed without sending, and only after the
    /// zip has been built.
    /// </summary>
    private readonly GatewayManager? _gatewayManager;
    
    private Timer? _checkTimer;
    /// <summary>
    /// Stays set across the awaits below, so a 3-second tick landing during a long compression or
    /// upload returns at once.
    /// </summary>
    private bool _isProcessing;
    private bool _disposed;

    public UpdateMonitorService(GatewayManager? gatewayManager)
    {
        _gatewayManager = gatewayManager;
    }

    /// <summary>
    /// 업데이트 모니터링 시작 (3초마다 체크)
    /// </summary>
    public void Start()
    {
        Console.WriteLine($"[UpdateMonitor] Starting background monitor (check every 3 seconds)...");
        // TimeSpan.Zero runs the first check immediately.
        _checkTimer = new Timer(CheckUpdateFile, null, TimeSpan.Zero, TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// 업데이트 모니터링 중지
    /// </summary>
    public void Stop()
    {
        Console.WriteLine($"[UpdateMonitor] Stopping monitor...");
        _checkTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        _checkTimer?.Dispose();
        _checkTimer = null;
    }

    /// <summary>
    /// update.aaa 파일 존재 시 게이트웨이로 전체 업데이트 패키지 전송
    /// update.aaa 내용 형식: "{targetId}" (5자 이하 = FranchiseId, 그 외 = 특정 PC의 UniqueId)
    /// 
    /// - data 폴더는 data.zip으로 압축
    /// - base64 인코딩 후 게이트웨이로 전송
    /// </summary>
    private async void CheckUpdateFile(object? state)
    {
        if (_isProcessing || _disposed) return;

        try
        {
            string updateFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.aaa");
            
            if (!File.Exists(updateFile))
                return;

            // Set only once the trigger file exists, so idle ticks cost a single File.Exists.
            _isProcessing = true;
            Console.WriteLine($"[UpdateMonitor] ========================================");
            Console.WriteLine($"[UpdateMonitor] update.aaa detected!");

            // 대상 ID 읽기
            string targetStr = await File.ReadAllTextAsync(updateFile);
            targetStr = targetStr.Trim();
            
            if (string.IsNullOrEmpty(targetStr))
            {
                Log.Warning($"[UpdateMonitor] Empty target in update.aaa");
                // Deleting the trigger on every rejected input stops the same file being re-read
                // every 3 seconds.
                File.Delete(updateFile);
                return;
            }

            // 대상 분석: "0" = 지점 전체 (FranchiseId), 숫자 = 특정 PC (UniqueId)
            bool isFranchiseId = targetStr.Length <= 5;
            // Length alone picks the target type: "12345" is a FranchiseId, "123456" a UniqueId.
            // Values of up to 5 characters are never parsed, so any such text is accepted.
            long targetUniqueId = 0;
            string targetFranchiseId = "";

            if (isFranchiseId)
            {
                // FranchiseId: "0" = 전체
                targetFranchiseId = targetStr;
                Log.Info($"[UpdateMonitor] Target: FranchiseId={targetFranchiseId} (all PCs)");
            }
            else if (long.TryParse(targetStr, out targetUniqueId))
            {
                Log.Info($"[UpdateMonitor] Target: UniqueId={targetUniqueId} (specific PC)");
            }
            else
            {
                Log.Warning($"[UpdateMonitor] Invalid target: {targetStr}");
                File.Delete(updateFile);
                return;
            }

            // data 폴더 확인
            string dataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            if (!Directory.Exists(dataFolder))
            {
                Log.Warning($"[UpdateMonitor] data folder not found!");
                File.Delete(updateFile);
                return;
            }

            // data 폴더를 zip으로 압축
            string dataZipPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.zip");
            
            // 기존 zip 파일 삭제
            if (File.Exists(dataZipPath))
            {
                // ZipArchiveMode.Create refuses an existing file, so an old zip must go first.
                File.Delete(dataZipPath);
            }

            Log.Info($"[UpdateMonitor] Compressing data folder...");
            
            await Task.Run(() =>
            {
                using (var archive = ZipFile.Open(dataZipPath, ZipArchiveMode.Create))
                {
                    // data 폴더 내 모든 파일 재귀적으로 추가
                    var files = Directory.GetFiles(dataFolder, "*.*", SearchOption.AllDirectories);
                    foreach (var filePath in files)
                    {
                        // Entry names are relative to data, so the archive root holds the folder's
                        // contents, not the folder itself.
                        string relativePath = Path.GetRelativePath(dataFolder, filePath);
                        archive.CreateEntryFromFile(filePath, relativePath);
                    }
                }
            });

            // Integer division truncates the size, e.g. 1,536,999 bytes logs as 1500 KB.
            long zipSize = new FileInfo(dataZipPath).Length;
            Log.Info($"[UpdateMonitor] data.zip created ({zipSize / 1024} KB, full PcRoom3 update)");

            // GatewayManager 연결 확인
            if (_gatewayManager == null || !_gatewayManager.IsConnected)
            {
                // Reached only after compressing, so a disconnected gateway still costs a full zip
                // before the trigger is dropped.
                Log.Warning($"[UpdateMonitor] Gateway not connected!");
                File.Delete(updateFile);
                File.Delete(dataZipPath);
                return;
            }

            // zip 파일을 base64로 인코딩
            Log.Info($"[UpdateMonitor] Encoding data.zip to base64...");
            byte[] zipBytes = await File.ReadAllBytesAsync(dataZipPath);
            // Base64 grows the payload by 4/3: a 3,000,000-byte zip becomes 4,000,000 characters
            // held in memory.
            string zipBase64 = Convert.ToBase64String(zipBytes);
            Log.Info($"[UpdateMonitor] Encoded {zipBytes.Length} bytes -> {zipBase64.Length} chars");

            // Gateway를 통해 업데이트 패키지 전송
            Log.Info($"[UpdateMonitor] Sending update via Gateway...");
            
            if (isFranchiseId)
            {
                _gatewayManager.SendUpdateToFranchise(targetFranchiseId, zipBase64);
            }
            else
            {
                _gatewayManager.SendUpdateToPC(targetUniqueId, zipBase64);
            }

            // 파일 정리
            File.Delete(updateFile);
            File.Delete(dataZipPath);

            Log.Info($"[UpdateMonitor] Update package sent to Gateway!");
            Console.WriteLine($"[UpdateMonitor] ========================================");
        }
        catch (Exception ex)
        {
            // On an exception, update.aaa is left in place, so the next tick retries the whole
            // package. A leftover data.zip is deleted before the next compression.
            Log.Warning($"[UpdateMonitor] Error: {ex.Message}");
            Console.WriteLine($"[UpdateMonitor] Stack: {ex.StackTrace}");
        }
        finally
        {
            _isProcessing = false;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
