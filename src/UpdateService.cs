namespace CoreControl.Services;

/// <summary>Version facts for error reports.</summary>
public static class UpdateService
{
    /// <summary>The version of this assembly.</summary>
    public static string CurrentVersion => typeof(UpdateService).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
}
