/*
 * Builds the Ninject container and starts a 30-second repeating timer that rebuilds the shared
 * MessageSettings. Initialize must run before Container is read, because Container stays null
 * until then. The settings, timer and stop flag are static, so all instances share them. The
 * Elapsed handler runs on a thread-pool thread.
 */
using System;
using System.Timers;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows;
using EpbSharedLib.SharedClasses;
using EpbSharedLib;
using EpbSharedLib.MQ;
using Ninject;
using galleRa.CommonCore.Shared.Messaging;

namespace MinoFen
{
    public class IocBootstrapper
    {
        static MessageSettings xMsgSettings;
        public IKernel Container { get; private set; }

        /// <summary>
        /// Set by the static initializer rather than by Initialize, so the three-minute window
        /// counts from when the type was initialized.
        /// </summary>
        static DateTime StartDateTime = DateTime.Now;
        static bool IsStopRequested = false;

        static Timer MessageSettingsTimer;
        static ISettings objSettings;

        public IocBootstrapper() { }

        public void Initialize()
        {
            ELogger.LogMethodStart(); //<------------------------
            MessageSettingsTimer = new Timer(30000);
            MessageSettingsTimer.Elapsed += OnMessageSettingsTimerEvent;
            MessageSettingsTimer.AutoReset = true;
            MessageSettingsTimer.Enabled = true;
            
            objSettings = new MachineSettings();
            
            xMsgSettings = new MessageSettings(objSettings.ClientGuid, objSettings.MachineGuid, false);

            IDispatcherProxy dispProxy = new DispatcherProxy();

            ELogger.Log($"Creating IOC container.");
            Container = new StandardKernel();

            ELogger.Log($"Binding container types.");
            // Publisher and consumer are bound as constants, so every resolve returns these same
            // two objects. The ISettings and IDispatcherProxy bindings create a new instance on
            // each resolve.
            IMQConsumer objOrigConsumer = SqlConsumer.Create("Client");
            IMQPublisher objPublisher = new SqlPublisher(dispProxy);

            Container.Bind<IMQPublisher>().ToConstant(objPublisher);            
            Container.Bind<IMQConsumer>().ToConstant(objOrigConsumer);
            Container.Bind<ISettings>().To<MachineSettings>();            
            Container.Bind<IDispatcherProxy>().To<DispatcherProxy>();


            ELogger.LogMethodEnd(); //<------------------------
        }
        /// <summary>
        /// Example: if Initialize runs right after startup, the sixth tick at 180 s sets
        /// IsStopRequested, and nothing here ever clears it.
        /// </summary>
        static void OnMessageSettingsTimerEvent(Object source, ElapsedEventArgs e)
        {
            //send termination message after max 3 minut time span 
            if (DateTime.Now >= StartDateTime.AddMinutes(3))
                IsStopRequested = true;

            // A new MessageSettings replaces the old one on every tick, carrying the current stop
            // flag.
            xMsgSettings = new MessageSettings(objSettings.ClientGuid, objSettings.MachineGuid, IsStopRequested);
        }
    }
}
