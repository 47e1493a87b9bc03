// Stand-in: the Windows host that Program.cs requires. Compiled into the portal only when it is
// built on another system, where it answers that this is Windows (see README, "Stand-ins").
public static class OperatingSystem
{
    public static bool IsWindows()
    {
        return true;
    }
}
