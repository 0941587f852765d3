namespace EVRARO;

/// <summary>
/// 오디오 장치 ID에 쓰는 공통 상수.
/// </summary>
public static class AudioDeviceIds
{
    /// <summary>Windows 기본 장치 ID입니다.</summary>
    public const string DefaultId = "";
    /// <summary>장치 ID의 최대 길이입니다.</summary>
    public const int MaxIdLength = 260;
}
