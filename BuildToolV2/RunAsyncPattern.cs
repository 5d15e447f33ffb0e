/*
 * Runs FileOperators.ExecuteCommandSyncDelegate through a delegate's BeginInvoke/EndInvoke pair
 * and returns its string result, blocking the caller until the call ends.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Security;
using System.Threading;
using System.Windows;
using RSG.Editor.Controls;
namespace BuildToolV2
{
    public class RunAsyncPattern
    {
        ManualResetEvent waiter = new ManualResetEvent(true);
        /// <summary>
        /// Has the shape of an AsyncCallback: it recovers the delegate from the AsyncResult, ends
        /// the call and signals waiter.
        /// </summary>
        public void StoreValueFromCmdExecution(IAsyncResult result)
        {

            object cmdPromptProcess = "";

            AsyncExecuteCommandSyncDelegate del = (AsyncExecuteCommandSyncDelegate)((AsyncResult)result).AsyncDelegate;

            del.EndInvoke(ref cmdPromptProcess, result);

            waiter.Set();
        }

        public string ExecuteCommandUsingCallback(string command)
        {
            object cmdPromptProcess = command;
            AsyncExecuteCommandSyncDelegate del = new AsyncExecuteCommandSyncDelegate(FileOperators.ExecuteCommandSyncDelegate);

            string returnValue = "";

            IAsyncResult result = del.BeginInvoke(ref cmdPromptProcess, null, null);
            // Waits in slices of up to ten seconds until the call completes; EndInvoke then gives
            // back the result.
            while (!result.IsCompleted)
            {
                result.AsyncWaitHandle.WaitOne(10000, false);
                
            }
            result.AsyncWaitHandle.Close();

            returnValue = del.EndInvoke(ref cmdPromptProcess, result);

            return returnValue;
        }
    }
}
