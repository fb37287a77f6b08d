using System;

namespace DrameMex.MadLink.Client.Infrastructure.SupportingTypes.Import
{
    /// <summary>
    /// An order file that can't be imported.
    /// </summary>
    public class InvalidImportException : Exception
    {
        public InvalidImportException(string message)
            : base(message)
        {
        }
    }
}
