using System;
using System.Threading.Tasks;
using EpbSharedLib.Entities;
using EpbSharedLib.SharedClasses;
using Microsoft.AspNetCore.SignalR.Client;

namespace EpbSharedLib.SignalR
{
    /// <summary>
    /// Receives alerts pushed by the SignalR hub at the SignalRHubUrl setting. The connection names
    /// this machine and its client in its query string; each "ReceiveAlert" call of the hub is
    /// handed to onAlert. It reconnects by itself after a drop.
    /// </summary>
    public class ReceiverSignalR
    {
        private readonly ISettings settings;
        private readonly Action<Alert> onAlert;
        private HubConnection connection;

        public ReceiverSignalR(ISettings settings, Action<Alert> onAlert)
        {
            this.settings = settings;
            this.onAlert = onAlert;
        }

        public bool IsConnected => connection?.State == HubConnectionState.Connected;

        /// <summary>A failed start is logged and leaves IsConnected false.</summary>
        public async Task InitializeSignalRConnection()
        {
            var url = $"{settings.SignalRHubUrl}?clientGuid={Uri.EscapeDataString(settings.ClientGuid ?? "")}" +
                      $"&machineGuid={Uri.EscapeDataString(settings.MachineGuid ?? "")}";
            connection = new HubConnectionBuilder().WithUrl(url).WithAutomaticReconnect().Build();
            connection.On<Alert>("ReceiveAlert", alert =>
            {
                ELogger.Log($"SignalR alert received - AlertId: {alert.AlertId}, MessageGuid: {alert.MessageGuid}");
                onAlert(alert);
            });
            connection.Reconnected += id =>
            {
                ELogger.Log("SignalR reconnected.");
                return Task.CompletedTask;
            };
            connection.Closed += exc =>
            {
                ELogger.Log($"SignalR connection closed. {exc?.Message}");
                return Task.CompletedTask;
            };

            try
            {
                await connection.StartAsync().ConfigureAwait(false);
                ELogger.Log($"SignalR connected to {settings.SignalRHubUrl}.");
            }
            catch (Exception exc)
            {
                ELogger.Log(exc, $"SignalR connection to {settings.SignalRHubUrl} failed:");
            }
        }

        public async Task DisposeAsync()
        {
            if (connection == null) return;
            await connection.DisposeAsync().ConfigureAwait(false);
            connection = null;
        }
    }
}
