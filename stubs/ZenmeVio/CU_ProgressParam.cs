// Replacement of the maker's framework (ZenmeVio), written for this project: the counter behind a progress bar.
namespace ZenmeVio
{
    /// <summary>Progress of a loop: Current counts from its start value up towards MaxVal (the range starts at minVal).</summary>
    public class CU_ProgressParam
    {
        public CU_ProgressParam(int minVal, int maxVal, int current)
        {
            MaxVal = maxVal;
            Current = current < minVal ? minVal : current;
        }

        public int Current { get; set; }
        public int MaxVal { get; private set; }
    }
}
