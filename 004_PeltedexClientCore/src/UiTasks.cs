using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Peltedex.Client.Core
{
    public static class UiTasks
    {
        /// <summary>
        /// Lance un travail asynchrone déclenché depuis l'interface sans jamais laisser de tâche "nue" :
        /// une exception non observée serait sinon perdue en silence par `async void`.
        /// </summary>
        public static async void Run(Func<Task> work)
        {
            // Exceptions thrown synchronously by work() before its first await are caught here
            // too.
            try
            {
                await work();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                // Cancellation is treated as a normal end and is not logged; every other failure
                // is logged and then dropped.
                Debug.LogException(error);
            }
        }
    }
}
