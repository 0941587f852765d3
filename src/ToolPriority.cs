namespace EVRARO;

/// <summary>작업 실행 우선순위.</summary>
public enum ToolPriority { Normal, Background }
