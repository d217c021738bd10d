// Stand-in for Microsoft.Shell.SingleInstance<T> (the single-instance helper of the WPF samples, not served here),
// compiled into the WPF program (004) beside its ISingleInstanceApp. The first launch holds a named mutex and
// serves an IPC channel; a later launch hands its arguments over that channel to the first one, whose
// SignalExternalCommandLineArgs then runs on the application's dispatcher.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Microsoft.Shell
{
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private const string ServiceName = "SingleInstanceApplicationService";

        private static Mutex singleInstanceMutex;

        private static IpcServerChannel channel;

        /// <summary>True for the first launch of this user; a later one sends its arguments to it and gets false.</summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            var args = Environment.GetCommandLineArgs().ToList();
            var channelName = uniqueName + ":" + Environment.UserName;
            bool firstInstance;
            singleInstanceMutex = new Mutex(true, channelName, out firstInstance);
            if (firstInstance)
            {
                channel = new IpcServerChannel(channelName, channelName);
                ChannelServices.RegisterChannel(channel, true);
                RemotingServices.Marshal(new IpcRemoteService(), ServiceName);
            }
            else
            {
                var client = new IpcClientChannel();
                ChannelServices.RegisterChannel(client, true);
                var remote = (IpcRemoteService)RemotingServices.Connect(
                    typeof(IpcRemoteService), "ipc://" + channelName + "/" + ServiceName);
                remote.InvokeFirstInstance(args);
            }
            return firstInstance;
        }

        public static void Cleanup()
        {
            if (channel != null)
            {
                ChannelServices.UnregisterChannel(channel);
                channel = null;
            }
            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.Close();
                singleInstanceMutex = null;
            }
        }

        internal class IpcRemoteService : MarshalByRefObject
        {
            public void InvokeFirstInstance(IList<string> args)
            {
                var app = Application.Current;
                if (app != null)
                    app.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                        new Func<IList<string>, bool>(((TApplication)app).SignalExternalCommandLineArgs), args);
            }

            /// <summary>The service lives as long as the first instance.</summary>
            public override object InitializeLifetimeService()
            {
                return null;
            }
        }
    }
}
