namespace DorraVan.Services.RemoteAccess;

/// <summary>The SYSTEM task that runs <c>"&lt;exe&gt;" --dns-run</c> every <see cref="ColdLink.IntervalMinutes"/> minutes.</summary>
public static class ColdLinkScheduler
{
    /// <summary>Creates or replaces the task; throws with schtasks' message on failure.</summary>
    public static void Install(string exe)
    {
        var action = $"\\\"{exe}\\\" {ColdLink.RunArgument}";
        if (!Schtasks.Run($"/Create /TN \"{ColdLink.TaskName}\" /TR \"{action}\" /SC MINUTE /MO {ColdLink.IntervalMinutes} /RU SYSTEM /RL HIGHEST /F",
                out _, out var error))
            throw new InvalidOperationException($"Couldn't create the background task: {error}");
    }

    /// <summary>Deletes the task; no error when there is none.</summary>
    public static void Remove()
    {
        if (Exists() && !Schtasks.Run($"/Delete /TN \"{ColdLink.TaskName}\" /F", out _, out var error))
            throw new InvalidOperationException($"Couldn't remove the background task: {error}");
    }

    public static bool Exists() => Schtasks.Exists(ColdLink.TaskName);

    /// <summary>The executable the task runs.</summary>
    public static string? Command() => Schtasks.Command(ColdLink.TaskName);
}
