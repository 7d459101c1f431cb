using System.Buffers.Binary;

namespace ZalmeTro.PcRoom.Network;

/// <summary>
/// Reed-Solomon FEC 구현 (XOR 기반 간단한 1차원 패리티)
/// </summary>
/// <remarks>
/// 각 그룹의 첫 번째 데이터에 다른 모든 데이터를 XOR하여 FEC 패킷을 생성합니다.
/// 그룹 내 1개 패킷 손실까지 복구 가능합니다.
/// FEC 패킷 앞 4바이트는 그룹 데이터 길이의 XOR이며, 복구한 패킷을 원래 길이로 자르는 데 씁니다.
/// </remarks>
public sealed class ReedSolomonFEC
{
    private const int LengthPrefixSize = sizeof(int);

    /// <summary>
    /// 데이터 패킷으로부터 FEC 패킷 생성
    /// </summary>
    /// <param name="dataPackets">원본 데이터 패킷 리스트</param>
    /// <param name="fecCount">생성할 FEC 패킷 개수</param>
    /// <returns>생성된 FEC 패킷 리스트</returns>
    public static List<byte[]> EncodeFEC(List<byte[]> dataPackets, int fecCount)
    {
        if (dataPackets.Count == 0 || fecCount <= 0)
        {
            return new List<byte[]>();
        }

        var fecPackets = new List<byte[]>();

        // 최대 패킷 크기 찾기
        int maxSize = 0;
        foreach (var packet in dataPackets)
        {
            if (packet.Length > maxSize)
                maxSize = packet.Length;
        }

        // 각 FEC 그룹 생성
        for (int fecIndex = 0; fecIndex < fecCount; fecIndex++)
        {
            var fecPacket = new byte[LengthPrefixSize + maxSize];

            // 이 FEC 패킷이 담당하는 데이터 패킷들을 XOR
            for (int i = fecIndex; i < dataPackets.Count; i += fecCount)
            {
                var data = dataPackets[i];
                BinaryPrimitives.WriteInt32LittleEndian(fecPacket, BinaryPrimitives.ReadInt32LittleEndian(fecPacket) ^ data.Length);
                for (int j = 0; j < data.Length; j++)
                {
                    fecPacket[LengthPrefixSize + j] ^= data[j];
                }
            }

            fecPackets.Add(fecPacket);
        }

        return fecPackets;
    }

    /// <summary>
    /// FEC 패킷을 사용하여 손실된 데이터 패킷 복구
    /// </summary>
    /// <param name="allPackets">수신된 모든 패킷 (null은 손실된 패킷)</param>
    /// <param name="fecPackets">수신된 FEC 패킷 (null은 손실된 FEC 패킷)</param>
    /// <param name="totalDataPackets">총 데이터 패킷 개수</param>
    /// <returns>복구 성공 여부와 복구된 패킷 리스트</returns>
    public static (bool success, List<byte[]> recoveredPackets) DecodeFEC(
        List<byte[]?> allPackets,
        List<byte[]?> fecPackets,
        int totalDataPackets)
    {
        if (allPackets.Count != totalDataPackets)
        {
            return (false, allPackets!);
        }

        int fecCount = fecPackets.Count;
        if (fecCount == 0)
        {
            return (false, allPackets!);
        }

        // 손실된 패킷 찾기
        var lostIndices = new List<int>();
        for (int i = 0; i < allPackets.Count; i++)
        {
            if (allPackets[i] == null)
            {
                lostIndices.Add(i);
            }
        }

        // 손실 없으면 그대로 반환
        if (lostIndices.Count == 0)
        {
            return (true, allPackets!);
        }

        // 각 손실 패킷은 독립적인 FEC 그룹에 있으므로, 그룹당 1개까지만 복구 가능
        if (lostIndices.Count > fecCount)
        {
            // 복구 불가능
            return (false, allPackets!);
        }

        // 각 손실 패킷을 복구
        foreach (int lostIdx in lostIndices)
        {
            int fecIdx = lostIdx % fecCount;
            if (fecPackets[fecIdx] == null)
                continue;

            // 같은 그룹에 손실이 2개 이상이면 복구 불가
            if (lostIndices.Count(idx => idx % fecCount == fecIdx) > 1)
                continue;

            var fecData = fecPackets[fecIdx]!;
            var recovered = new byte[fecData.Length];
            Array.Copy(fecData, recovered, fecData.Length);

            // 같은 FEC 그룹의 모든 다른 패킷들과 XOR
            for (int i = fecIdx; i < allPackets.Count; i += fecCount)
            {
                if (i != lostIdx && allPackets[i] != null)
                {
                    var otherData = allPackets[i]!;
                    BinaryPrimitives.WriteInt32LittleEndian(recovered, BinaryPrimitives.ReadInt32LittleEndian(recovered) ^ otherData.Length);
                    for (int j = 0; j < Math.Min(recovered.Length - LengthPrefixSize, otherData.Length); j++)
                    {
                        recovered[LengthPrefixSize + j] ^= otherData[j];
                    }
                }
            }

            allPackets[lostIdx] = recovered.AsSpan(LengthPrefixSize, BinaryPrimitives.ReadInt32LittleEndian(recovered)).ToArray();
        }

        // 복구 완료 확인
        foreach (var packet in allPackets)
        {
            if (packet == null)
            {
                return (false, allPackets!);
            }
        }

        return (true, allPackets!);
    }

    /// <summary>
    /// 패킷 크기에 따른 권장 FEC 패킷 개수 계산
    /// </summary>
    /// <param name="dataPacketCount">데이터 패킷 개수</param>
    /// <param name="fecPercentage">FEC 비율 (0.0 ~ 1.0, 기본값: 0.2 = 20%)</param>
    /// <returns>권장 FEC 패킷 개수</returns>
    public static int CalculateFECCount(int dataPacketCount, double fecPercentage = 0.2)
    {
        return Math.Max(1, (int)Math.Ceiling(dataPacketCount * fecPercentage));
    }
}
