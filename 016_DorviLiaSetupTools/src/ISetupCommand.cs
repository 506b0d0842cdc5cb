using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorviLia.SetupTools
{
    /// <summary>
    /// One mode of the setup tool (--m=&lt;mode&gt;), resolved by the dispatcher as a keyed service.
    /// Returns false when the tool should exit with a non-zero code.
    /// </summary>
    public interface ISetupCommand
    {
        Task<bool> Execute(Dictionary<string, string> arguments, bool isHelp);
    }
}
