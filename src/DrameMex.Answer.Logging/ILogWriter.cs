namespace DrameMex.Answer.Logging
{
    public interface ILogWriter
    {
        /// <summary>
        /// The local SQLite database that keeps the logged events for submission.
        /// </summary>
        string LogFilePath { get; }
    }
}
