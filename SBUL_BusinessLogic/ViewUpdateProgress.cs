namespace SBUL_BusinessLogic
{
    /// <summary>Progress callback of the front end: percent done (0..100) and an optional title.</summary>
    public delegate void ViewUpdateProgress(int percent, string title);
}
