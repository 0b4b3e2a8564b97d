using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Microsoft.Shell
{
    /// <summary>
    /// Window messages, as named by NativeMethods.MessageHandler.
    /// </summary>
    public enum WM
    {
        NULL = 0x0000
    }

    /// <summary>
    /// Lets one instance of the app run per Windows user. The first launch holds a named mutex and
    /// serves an IPC channel; a later launch sends its command-line arguments over that channel and
    /// is told to exit.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private const string ServiceName = "SingleInstanceService";
        private static Mutex singleInstanceMutex;
        private static IpcServerChannel channel;

        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            // The user name is part of the name, so each user has an instance of their own.
            string channelName = uniqueName + ":" + Environment.UserName;
            bool firstInstance;
            singleInstanceMutex = new Mutex(true, channelName.Replace(":", "_"), out firstInstance);
            if (firstInstance)
            {
                CreateRemoteService(channelName);
            }
            else
            {
                SignalFirstInstance(channelName, NativeMethods.CommandLineToArgvW(Environment.CommandLine));
            }
            return firstInstance;
        }

        public static void Cleanup()
        {
            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.Close();
                singleInstanceMutex = null;
            }
            if (channel != null)
            {
                ChannelServices.UnregisterChannel(channel);
                channel = null;
            }
        }

        private static void CreateRemoteService(string channelName)
        {
            var formatter = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
            IDictionary properties = new Dictionary<string, string> { { "name", channelName }, { "portName", channelName }, { "exclusiveAddressUse", "false" } };
            channel = new IpcServerChannel(properties, formatter);
            ChannelServices.RegisterChannel(channel, true);
            RemotingServices.Marshal(new RemoteService(), ServiceName);
        }

        private static void SignalFirstInstance(string channelName, IList<string> args)
        {
            ChannelServices.RegisterChannel(new IpcClientChannel(), true);
            var firstInstance = (RemoteService)RemotingServices.Connect(typeof(RemoteService), "ipc://" + channelName + "/" + ServiceName);
            firstInstance.InvokeFirstInstance(args);
        }

        private class RemoteService : MarshalByRefObject
        {
            /// <summary>
            /// Runs on a remoting thread, so the app is called on its own UI thread.
            /// </summary>
            public void InvokeFirstInstance(IList<string> args)
            {
                var app = Application.Current as TApplication;
                if (app != null)
                    app.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => app.SignalExternalCommandLineArgs(args)));
            }

            /// <summary>
            /// No lease: the service lives as long as the first instance.
            /// </summary>
            public override object InitializeLifetimeService()
            {
                return null;
            }
        }
    }
}
