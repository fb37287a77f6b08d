using System;

namespace DrameMex.MadLink.Client.Infrastructure.SupportingTypes.Import
{
    /// <summary>
    /// An order file that can't be imported; the message names the file and the line that failed.
    /// </summary>
    public class InvalidImportException : Exception
    {
        public InvalidImportException(string message)
            : base(message)
        {
        }
    }
}
