namespace EVRARO;

/// <summary>삼킨 예외를 실행 폴더의 crash.log에 남긴다.</summary>
public static class CrashGuard
{
    /// <summary>시각, 태그, 예외를 crash.log에 한 줄로 덧붙인다.</summary>
    public static void Log(string tag, Exception ex)
    {
        // Callers log from catch blocks on COM notification threads and rely on this returning, so a
        // failed write is swallowed here.
        try
        {
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "crash.log"),
                $"{DateTime.Now:O} [{tag}] {ex.ToString().ReplaceLineEndings(" ")}{Environment.NewLine}");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
