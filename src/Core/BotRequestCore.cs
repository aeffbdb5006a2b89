/*
 * Declares four plain enumerations with no behavior, naming scopes, routes, host mod states and
 * burst modes.
 */
namespace BradeVan.Core
{
    public enum Scope
    {
        Local,
        Host,
    }

    public enum Route
    {
        RunHere,
        AskHost,
        HostCannot,
    }

    public enum HostMod
    {
        Ready,
        Missing,
        OtherVersion,
        Closed,
        None,
    }

    public enum Burst
    {
        None,
        Sum,
        Once,
    }
}
