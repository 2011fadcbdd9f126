using System;
using System.Threading.Tasks;
using Serilog;

namespace Dalrotia.VPN.Core
{
    public static class TaskExtension
    {
        /// <summary>
        /// Awaits a task that nobody waits for and logs its failure; a null task is allowed.
        /// </summary>
        public static async Task CatchAll(this Task task)
        {
            try
            {
                if (task != null)
                    await task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Background task failed.");
            }
        }

        /// <summary>
        /// Throws TimeoutException when the task has not finished within the timeout.
        /// </summary>
        public static async Task<T> TimeoutAfter<T>(this Task<T> task, TimeSpan timeout)
        {
            if (await Task.WhenAny(task, Task.Delay(timeout)) != task)
                throw new TimeoutException();
            return await task;
        }
    }
}
