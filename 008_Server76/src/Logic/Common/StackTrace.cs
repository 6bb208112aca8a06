using System.Diagnostics;

namespace Server76.Logic.Common;

/// <summary>
/// Names the code that called into a method, for log lines.
/// </summary>
public static class StackTrace
{
    /// <summary>
    /// The method that called the caller of WhoCalled. With a method name, the frame above the
    /// nearest frame of that name is given instead.
    /// </summary>
    public static string WhoCalled(string calledMethod = null)
    {
        StackFrame[] frames = new System.Diagnostics.StackTrace(1, false).GetFrames();
        int start = 1;
        if (calledMethod != null)
        {
            int found = Array.FindIndex(frames, f => f.GetMethod()?.Name == calledMethod);
            if (found >= 0) start = found + 1;
        }

        return start < frames.Length ? Describe(frames[start]) : "unknown";
    }

    /// <summary>
    /// Every frame above the caller, nearest first, joined with " <- ".
    /// </summary>
    public static string WhoCalledFull()
    {
        StackFrame[] frames = new System.Diagnostics.StackTrace(2, false).GetFrames();
        return string.Join(" <- ", frames.Select(Describe));
    }

    private static string Describe(StackFrame frame)
    {
        var method = frame.GetMethod();
        return method == null ? "?" : $"{method.DeclaringType?.Name}.{method.Name}";
    }
}
