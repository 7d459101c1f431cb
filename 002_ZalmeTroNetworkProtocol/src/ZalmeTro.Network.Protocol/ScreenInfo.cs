using System;
using System.Runtime.InteropServices;

namespace ZalmeTro.Network.Protocol;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct ScreenInfo
{
    public int frameSpeed;
    public int Quality;
    public int ViewMode;
    // _client 는 실제 캡쳐 해상도
    public int _client_width;
    public int _client_height;
    public int _rate;
    public int _index;
    // _pic 는 원격 PC로 송신되는 인코딩된 해상도
    public int _pic_width;
    public int _pic_height;
    public int _accel;
    public int _cursor;
    public int _sound;
    public int _videoProtocol;
    public string encoderInfo;
    public long guestUniqueId;

    public override string ToString()
    {
        return $"ScreenInfo[Quality:{Quality}, FPS:{frameSpeed}, ViewMode:{ViewMode}, " +
               $"Capture:{_client_width}x{_client_height}, Encode:{_pic_width}x{_pic_height}, " +
               $"Accel:{_accel}, Monitor:{_index}]";
    }
}
