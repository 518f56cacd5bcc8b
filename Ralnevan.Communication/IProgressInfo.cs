namespace Ralnevan.Communication
{
    /// <summary>
    /// A transfer that reports its progress through a CommManager.ProgressCallback.
    /// </summary>
    public interface IProgressInfo
    {
        void Start(CommManager.ProgressCallback progressCallback);
    }
}
