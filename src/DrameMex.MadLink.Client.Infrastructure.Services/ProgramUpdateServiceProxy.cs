/*
 * Proxy for the program update service; its base gets null instead of a header factory.
 */
using DrameMex.MadLink.Core.Interfaces;
using DrameMex.Wcf.Client;

namespace DrameMex.MadLink.Client.Infrastructure.Services
{
    public class ProgramUpdateServiceProxy : ServiceProxy<IProgramUpdateService>
    {
        public ProgramUpdateServiceProxy()
            : base(null)
        {
        }
    }
}
