using System;
using System.Runtime.InteropServices;

namespace ZalmeTro.Network.Protocol
{
    /// <summary>
    /// 입력 이벤트 타입
    /// </summary>
    public enum InputEventType : byte
    {
        MouseMove = 1,
        MouseDown = 2,
        MouseUp = 3,
        MouseWheel = 4,
        KeyDown = 5,
        KeyUp = 6
    }

    /// <summary>
    /// 패킷 타입 (Server ↔ Client)
    /// </summary>
    public enum PacketType : byte
    {
        None = 0,
        RequestServerLog = 16,  // 서버 로그 요청
        ServerLogData = 17,     // 서버 로그 데이터 응답
        Basic = 1,          // 기본 정보 교환
        BasicSendCheck = 2,
        BasicSendCheck2 = 3,
        Screen = 4,         // 화면 전송
        Audio = 6,          // 오디오 전송
        Input = 7,          // 입력 이벤트
        MouseEvent = 50,    // 마우스 이벤트
        KeyboardEvent = 49, // 키보드 이벤트
        CursorShape = 51,   // 마우스 포인터 모양
        StartAuth = 8,      // 인증 시작
        AuthResponse = 65,  // 인증 응답 (수락/거부)
        StartConnect = 9,
        StartRemote = 23,
        ScreenMessage = 24,
        Ping = 22,
        ScreenInfoRequest = 25,   // 화면 정보 요청
        ScreenEnd = 24,
        FileInfo = 10,     // 파일 정보
        FileInfoComplete = 11,
        FileData = 12,     // 파일 데이터
        FilePing = 13,
        FileSend = 14,
        FileComplete = 15,
        FileMultiComplete = 16,
        FileSendCheck = 17,
        FileSendCheck2 = 18,
        FileSendCheckClear = 19,
        FileSendCheckClear2 = 20,
        FileSendCancel = 21,
        FileUpdate = 32,
        Clipboard = 64,
        ThumbnailImage = 33,
        ThumbnailImageWeb = 34,
        StartPunch = 41,
        StartPunchRecv = 42,
        StartRelayRecv = 45,
        Relay = 51,

        // 파일 전송 프로토콜
        FileTransferStart = 112,     // 파일 전송 시작
        FileTransferChunk = 113,     // 파일 청크 데이터
        FileTransferAck = 114,       // 청크 수신 확인
        FileTransferComplete = 115,  // 파일 전송 완료
        FileTransferCancel = 116,    // 전송 취소
        FileTransferError = 117,     // 오류 발생

        // 파일 관리 프로토콜
        RequestFileList = 128,       // 파일 목록 요청
        FileListData = 129,          // 파일/드라이브 목록 데이터 응답
        FileRename = 130,            // 이름 바꾸기 요청
        FileDelete = 131,            // 삭제 요청
        FileOperationResult = 132,   // 작업 결과 (성공/실패)
        FileCreateFolder = 133,      // 새 폴더 만들기 요청
        RequestClipboard = 134,      // 원격 클립보드 내용 요청
        ClipboardPasteFiles = 135,   // 클립보드 파일 붙여넣기 요청
        ConnectionRejected = 136,    // 연결 거절
        ClipboardFileNotification = 137, // 클립보드 파일 알림
        SessionRuntimeStatus = 138,      // 원격 세션 런타임 상태
        FirstFrameRendered = 139,        // 최초 화면 렌더 완료
        PlannedDisconnectIntent = 140,   // 예정된 연결 종료 알림
        PlannedDisconnectAck = 141,      // 예정된 연결 종료 알림 확인
        InputBootstrap = 142,            // 입력 채널 부트스트랩 (client ignores it)
        EnterMode = 143,                 // 전송 역할별 모드 진입 요청 (protocol 22+, payload: 1 byte transportRole)

        // 화질/FPS/GPU 옵션
        SetOption = 80,              // 화질/FPS/GPU 변경 요청
        SetQuality = 81,
        SetFps = 82,
        SetGraphicsAccel = 83,
        SetCursorVisible = 84,
        TimeSync = 85,               // 클라이언트-서버 시간 동기화
        SetSound = 86,               // 사운드 전송 ON/OFF

        // 커서 프로토콜
        StandardCursor = 88,         // 표준 커서 타입 전송
        CustomCursorFull = 89,       // 커스텀 커서 전체 데이터
        CustomCursorRef = 90,        // 캐시된 커서 해시 참조
        CursorPosition = 91,         // 커서 위치

        // 네트워크 상태 보고
        UdpPacketLoss = 96,          // UDP 패킷 손실률
        UdpNetworkStats = 97,        // UDP 네트워크 품질 통계

        // Video Pipeline Control
        RequestIDR = 98,             // IDR(Keyframe) 요청
        DecoderReady = 100,           // 디코더 준비 완료
        FecStats           = 101,    // FEC 통계
        StreamFeedback     = 102,    // 스트림 피드백
        GenerationReady    = 103,    // 새 세대 준비 완료
        UpdatePackage      = 99,     // 업데이트 패키지

        // 서버 정보
        ServerInfo = 66,     // 서버 정보
        HandshakeReady = 67, // 서버 핸드셰이크 준비 완료 신호
    }

    /// <summary>
    /// 표준 커서 타입 (Server → Client)
    /// </summary>
    public enum StandardCursor : ushort
    {
        Unknown = 0,
        Arrow = 1,        // IDC_ARROW
        IBeam = 2,        // IDC_IBEAM
        Wait = 3,         // IDC_WAIT
        Hand = 4,         // IDC_HAND
        SizeNWSE = 5,     // IDC_SIZENWSE
        SizeNESW = 6,     // IDC_SIZENESW
        SizeWE = 7,       // IDC_SIZEWE
        SizeNS = 8,       // IDC_SIZENS
        SizeAll = 9,      // IDC_SIZEALL
        No = 10,          // IDC_NO
        Cross = 11,       // IDC_CROSS
        Help = 12,        // IDC_HELP
        AppStarting = 13, // IDC_APPSTARTING
    }

    // ===== Mouse Packets =====

    [Flags]
    public enum MouseEventFlags : uint
    {
        Move = 0x0001,
        LeftDown = 0x0002,
        LeftUp = 0x0004,
        RightDown = 0x0008,
        RightUp = 0x0010,
        MiddleDown = 0x0020,
        MiddleUp = 0x0040,
        XDown = 0x0080,
        XUp = 0x0100,
        Wheel = 0x0800,
        HWheel = 0x1000,
        Absolute = 0x8000,
        PreserveCoordinates = 0x10000 // 좌표 무시: 호스트가 현재 커서 위치에서 버튼 이벤트만 적용 (SendInput 전에 제거)
    }

    /// <summary>
    /// 마우스 이벤트 모드 값 (mode 필드에 사용)
    /// </summary>
    public static class MouseEventMode
    {
        public const int Move = 1;
        public const int LeftDown = 2;
        public const int LeftUp = 4;
        public const int RightDown = 8;
        public const int RightUp = 16;
        public const int MiddleDown = 32;
        public const int MiddleUp = 64;
        public const int XDown = 128;       // X1 버튼 down
        public const int XUp = 129;         // X1 버튼 up
        public const int X2Down = 130;      // X2 버튼 down
        public const int X2Up = 131;        // X2 버튼 up
        public const int Wheel = 136;       // 세로 휠
        public const int Absolute = 0x8000;

        public const int KeyboardDown = 5;  // InputEventType.KeyDown 과 같은 값
        public const int KeyboardUp = 6;    // InputEventType.KeyUp 과 같은 값
    }

    /// <summary>
    /// 마우스 이벤트 패킷 (Client → Server)
    /// </summary>
    [Serializable]
    public struct MousePacket
    {
        public int Mode;      // 이벤트 모드 (1=Move, 2=LButtonDown, 4=LButtonUp, 8=RButtonDown, 16=RButtonUp)
        public int X;         // 정규화 좌표 (0~65535)
        public int Y;         // 정규화 좌표 (0~65535)
        public int Reserved;  // 미사용
    }

    /// <summary>
    /// SendInput 스타일 마우스 입력 패킷의 네트워크 와이어 표현.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MouseInputPacket
    {
        public MouseEventFlags Flags; // 4
        public int X;                // 4 - normalized 0~65535
        public int Y;                // 4 - normalized 0~65535
        public int Data;             // 4 - wheel delta / buttons

        public const int Size = 16;
    }

    // ===== Keyboard Packets =====

    [Flags]
    public enum KeyEventFlags : uint
    {
        None = 0,
        ExtendedKey = 0x0001,
        KeyUp = 0x0002,
        Unicode = 0x0004,
        ScanCode = 0x0008
    }

    /// <summary>
    /// 키보드 이벤트 패킷 (Client → Server)
    /// SendInput KEYBDINPUT와 1:1 매핑되는 와이어 스키마.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct KeyboardInputPacket
    {
        public ushort VirtualKey; // wVk
        public ushort ScanCode;   // wScan
        public KeyEventFlags Flags; // dwFlags
        // 8 bytes total

        public const int Size = 8;
    }

    /// <summary>
    /// 키보드 이벤트 패킷
    /// </summary>
    [Serializable]
    public struct KeyboardPacket
    {
        public int Mode;      // 이벤트 모드 (KeyDown: 5, KeyUp: 6)
        public int Key;       // 가상 키 코드
    }
}
