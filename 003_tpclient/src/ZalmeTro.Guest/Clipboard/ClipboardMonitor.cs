using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ZalmeTro.Guest.Network;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Shared.Clipboard;

namespace ZalmeTro.Guest.Clipboard
{
    /// <summary>
    /// Monitors clipboard changes and syncs with remote host
    /// </summary>
    public class ClipboardMonitor : IDisposable
    {
        private TcpConnection _connection;
        private readonly object _connectionLock = new();
        private readonly IClipboardLoopGuard? _loopGuard;
        private Thread? _monitorThread;
        private bool _enabled;
        private string _lastText = "";
        
        // Win32 API for clipboard change notification
        private const int WM_DRAWCLIPBOARD = 0x0308;
        private const int WM_CHANGECBCHAIN = 0x030D;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardViewer(IntPtr hWndNewViewer);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ChangeClipboardChain(IntPtr hWndRemove, IntPtr hWndNewNext);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public ClipboardMonitor(IntPtr hwnd, TcpConnection connection, IClipboardLoopGuard? loopGuard = null)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _loopGuard = loopGuard;
        }

        public void SetTcpConnection(TcpConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            lock (_connectionLock)
            {
                _connection = connection;
            }
        }

        public void Start()
        {
            if (_monitorThread != null) return;
            
            _enabled = true;
            _monitorThread = new Thread(MonitorLoop)
            {
                IsBackground = true,
                Name = "ClipboardMonitor"
            };
            _monitorThread.Start();
            Console.WriteLine("[CLIPBOARD] Monitoring started (polling)");
        }

        public void Stop()
        {
            _enabled = false;
            _monitorThread?.Join(1000);
            _monitorThread = null;
            Console.WriteLine("[CLIPBOARD] Monitoring stopped");
        }

        private void MonitorLoop()
        {
            // Poll clipboard every 500ms
            while (_enabled)
            {
                try
                {
                    Thread.Sleep(500);
                    
                    // Execute on STA thread for Clipboard access
                    var staThread = new Thread(() =>
                    {
                        ProcessClipboardChange();
                    });
                    staThread.SetApartmentState(ApartmentState.STA);
                    staThread.Start();
                    staThread.Join();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[CLIPBOARD] Monitor error: {ex.Message}");
                }
            }
        }

        private async void SendClipboardToServer(string text)
        {
            try
            {
                TcpConnection connection;
                lock (_connectionLock)
                {
                    connection = _connection;
                }

                var packet = ZalmeTro.Shared.Clipboard.ClipboardPacketFactory.CreateText(text);
                var data = ClipboardPacketSerializer.Serialize(packet);
                await connection.SendPacketAsync(PacketType.Clipboard, data);
                Console.WriteLine($"[CLIPBOARD] Sent to server: {text.Length} chars");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CLIPBOARD] Send error: {ex.Message}");
            }
        }

        public void SetEnabled(bool enabled)
        {
            _enabled = enabled;
        }

        public void OnClipboardChanged()
        {
            // Deprecated: Using polling now
        }

        public void OnChangeCbChain(IntPtr wParam, IntPtr lParam)
        {
            // Deprecated: Using polling now
        }

        private void ProcessClipboardChange()
        {
            try
            {
                if (System.Windows.Forms.Clipboard.ContainsText())
                {
                    var text = System.Windows.Forms.Clipboard.GetText();
                    
                    // Check if this is the text we just set (prevent loop)
                    bool isEcho = false;
                    if (_loopGuard != null)
                    {
                        var timeDiff = DateTime.UtcNow - _loopGuard.LastClipboardSetTime;
                        if (timeDiff.TotalSeconds < 1.0 && text == _loopGuard.LastClipboardSetText)
                        {
                            isEcho = true;
                        }
                    }
                    
                    if (!string.IsNullOrEmpty(text) && text != _lastText && !isEcho)
                    {
                        _lastText = text;
                        var packet = ClipboardPacketFactory.CreateText(text);
                        Console.WriteLine($"[CLIPBOARD] Text copied: {text.Length} chars");
                        SendClipboardPacket(packet);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[CLIPBOARD] Error capturing clipboard: " + ex.Message);
            }
        }

        private void CollectFilesRecursively(
            string directoryPath,
            string relativePath,
            List<(string RelativePath, string FullPath, bool IsDirectory)> results)
        {
            try
            {
                results.Add((relativePath, directoryPath, true));

                foreach (var filePath in Directory.GetFiles(directoryPath))
                {
                    var fileName = Path.GetFileName(filePath);
                    var fileRelative = Path.Combine(relativePath, fileName);
                    results.Add((fileRelative, filePath, false));
                }

                foreach (var subDir in Directory.GetDirectories(directoryPath))
                {
                    var subName = new DirectoryInfo(subDir).Name;
                    var subRelative = Path.Combine(relativePath, subName);
                    CollectFilesRecursively(subDir, subRelative, results);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CLIPBOARD] Failed to read directory {directoryPath}: {ex.Message}");
            }
        }

        private async void SendClipboardPacket(ClipboardPacket packet)
        {
            try
            {
                TcpConnection connection;
                lock (_connectionLock)
                {
                    connection = _connection;
                }

                var data = ClipboardPacketSerializer.Serialize(packet);
                await connection.SendPacketAsync(PacketType.Clipboard, data);
                Console.WriteLine($"[CLIPBOARD] Sent {packet.DataType} via TCP: {data.Length} bytes");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[CLIPBOARD] Failed to send: " + ex.Message);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
