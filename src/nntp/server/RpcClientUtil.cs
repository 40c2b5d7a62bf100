/*
 * Runs a remote call on a background thread with retries, then reports the outcome through a
 * callback. Call starts a named thread that opens an RpcClient of the given server type when first
 * needed and hands it to the run delegate, retrying on failure. The connection is disposed before
 * the finished delegate learns whether an attempt succeeded.
 */
using System;
using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp.server
{
    public class RpcClientUtil
    {
        public delegate void RunActionDlg(RpcClient rpc);
        public delegate void ActionFinishedDlg(bool success);

        /// <summary>
        /// If attempts is zero or less, run is never invoked and finished receives false.
        /// </summary>
        public static void Call(string name, RpcClient.ServerType serverType, int attempts, int errorWaitMillis, RunActionDlg run, ActionFinishedDlg finished)
        {
            ThreadUtil.StartThread(name, delegate()
            {
                RpcClient rpc = null;
                bool success = false;

                for (int i = 0; i < attempts; i++)
                {
                    try
                    {
                        // The client is reused across attempts and is only rebuilt after a general
                        // failure has dropped it.
                        if (rpc == null) rpc = new RpcClient(serverType);
                        run(rpc);
                        success = true;
                    }
                    catch (RpcException ex)
                    {
                        // An RpcException is logged and then reaches the break below, so it ends
                        // the loop without a retry and with success still false. The connection is
                        // kept until the cleanup after the loop.
                        AppLog.Log(ex);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Log(ex);

                        // Any other exception discards the connection so the next attempt
                        // reconnects.
                        if (rpc != null)
                        {
                            rpc.Dispose();
                            rpc = null;
                        }

                        // Waits only between attempts. With 3 attempts, failures on tries 0 and 1
                        // each sleep errorWaitMillis, and the last failure does not.
                        if (i < attempts - 1) System.Threading.Thread.Sleep(errorWaitMillis);
                        continue;
                    }

                    break;
                }

                if (rpc != null)
                {
                    rpc.Dispose();
                    rpc = null;
                }

                try
                {
                    // finished runs on the worker thread, and any exception it throws is only
                    // logged.
                    finished(success);
                }
                catch (Exception ex)
                {
                    AppLog.Log(ex);
                }
            });
        }
    }
}
