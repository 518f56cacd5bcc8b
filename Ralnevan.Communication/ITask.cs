namespace Ralnevan.Communication
{
    /// <summary>
    /// A transfer that can be started, as Upload and Download are.
    /// </summary>
    public interface ITask
    {
        void Start();
    }
}
