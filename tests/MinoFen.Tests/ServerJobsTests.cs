/*
 * Runs an alert and a profile save end to end against the service host and database started by
 * EpbwsFixture, through the container IocBootstrapper builds. The alert test checks the newest
 * Events row and the SMS outbox text the server writes. The profile test checks that a read-only
 * profile cannot save, and that a normal save raises UpdateCompleted and reaches the server.
 */
using System;
using System.IO;
using EpbSharedLib.MQ;
using EpbSharedLib.SharedClasses;
using EpbTests;
using EventAggregator;
using MinoFen.ViewModels;
using Ninject;
using Xunit;

namespace MinoFen.Tests
{
    // The alert and the profile against the running epbws host and SQL Server stand-in, through
    // the container App builds with IocBootstrapper. App.config makes this process MachineGuid1.
    public class ServerJobsTests : IClassFixture<EpbwsFixture>
    {
        private readonly EpbwsFixture fx;

        public ServerJobsTests(EpbwsFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void AlertOfAButton_IsLoggedAndTextedByTheServer()
        {
            var boot = new IocBootstrapper();
            boot.Initialize();
            var proxy = boot.Container.Get<IDispatcherProxy>();
            var button = new PanicButtonViewModel(boot.Container.Get<IMQPublisher>(), proxy, boot.Container.Get<ISettings>());
            // Only text appended after this length belongs to this send, because every test using
            // the fixture shares the outbox file.
            long before = new FileInfo(fx.SmsOutbox).Length;

            button.SendAlert(proxy.GetUserData().buttons[0]);

            // The newest event row by id is the one this send just added.
            var ev = fx.Query("SELECT Description FROM Events ORDER BY EventsId DESC").Rows[0];
            Assert.Equal("Alert process triggered by Ann Lee.  Button name: Medical / Severity: High", ev["Description"]);
            var sms = File.ReadAllText(fx.SmsOutbox).Substring((int)before);
            Assert.Contains("TO: " + EpbwsFixture.SmsNumber1, sms);
            Assert.Contains("TO: " + EpbwsFixture.SmsNumber2, sms);
        }

        [Fact]
        public void Profile_IsSavedToTheServer_AndNotInViewOnlyMode()
        {
            var profile = new UserInfoViewModel();
            Assert.Equal("Ann", profile.FirstName);
            profile.IsReadOnly = true;
            // In view-only mode the save command is disabled.
            Assert.False(profile.SaveCommand.CanExecute(null));

            bool updated = false;
            // updated is asserted right after Execute, so the save and its UpdateCompleted event
            // must finish before Execute returns.
            this.Subscribe(EventEnum.UpdateCompleted, _ => updated = true);
            profile.IsReadOnly = false;
            profile.Telephone = "555-0199";
            profile.SaveCommand.Execute(null);

            Assert.True(updated);
            // Read back without the cache, so the value comes from the server and not from the
            // profile just edited.
            Assert.Equal("555-0199", new DispatcherProxy().GetUserDataNoCache().UserTelephone);
        }
    }
}
