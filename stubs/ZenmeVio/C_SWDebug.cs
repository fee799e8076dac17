// Replacement of the maker's framework (ZenmeVio), written for this project: the debug timer handed through the interest run.
namespace ZenmeVio
{
    /// <summary>A stopwatch for timing the interest run while debugging; the callers pass none (null) in normal runs.</summary>
    public class C_SWDebug : System.Diagnostics.Stopwatch
    {
    }
}
