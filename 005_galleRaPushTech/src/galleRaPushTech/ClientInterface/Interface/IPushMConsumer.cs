/*
 * Declares the consumer side of the push connection. Three events hand alerts, config updates and
 * alert confirmations to subscribers as typed models, alongside Stop, Empty, a connection flag and
 * disposal.
 */
using galleRaPushTech.ClientInterface.galleRaModels;
using PushTechnology.ClientInterface.Client.Session;
using System;

namespace galleRaPushTech.ClientInterface.Interface
{
    public delegate void RaisePushUpdateConfigHandler(ConfigUpdate configUpdate);
    public delegate void RaisePushAlertHandler(Alert alert);
    public delegate void RaisePushAlertConfirmationHandler(AlertConfirmation alertConfirmation);
    public interface IPushMConsumer : IDisposable
    {
        event RaisePushAlertHandler RaiseAlert;
        event RaisePushUpdateConfigHandler RaiseUpdateConfig;
        event RaisePushAlertConfirmationHandler RaiseAlertConfirmation;

        void Stop();

        bool IsConnected { get; }
        void Empty();
    }
}
