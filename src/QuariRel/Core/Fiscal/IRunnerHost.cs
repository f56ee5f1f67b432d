/*
 * Lets fiscal runner code report status and log text and pause through its host.
 */
using System.Threading;

namespace QuariRel.Core.Fiscal
{
    public interface IRunnerHost
    {
        void Status(string message);
        void Log(string message);

        /// <summary>
        /// Takes a cancellation token along with the delay in milliseconds.
        /// </summary>
        bool Wait(int milliseconds, CancellationToken token);
    }
}
