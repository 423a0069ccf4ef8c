/*
 * Exercises AlertsListHelpers.UpdateAlertsListXml against a temporary XML file of serialized Alert
 * arrays. A missing file gets a one-element list, a malformed file is left as it was, and an
 * existing list is trimmed with the new alert placed first. Dispose deletes the file after each
 * test.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using EpbSharedLib.Entities;
using GalneRex.Classes;
using Xunit;

namespace GalneRex.Tests
{
    public class AlertsListTests : IDisposable
    {
        /// <summary>
        /// A fresh Guid for each instance of the class; xunit creates one instance per test, so
        /// each test writes to its own file.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "_AlertsList.xml");

        public void Dispose() => File.Delete(file);

        /// <summary>
        /// Reads the file back with the same Alert[] XmlSerializer the tests use to seed it, so the
        /// assertions see exactly what was stored.
        /// </summary>
        private Alert[] Read()
        {
            using (var reader = new StreamReader(file))
                return (Alert[])new XmlSerializer(typeof(Alert[])).Deserialize(reader);
        }

        private static Alert NewAlert(string guid, DateTime time, string memo = null) =>
            new Alert { MessageGuid = guid, AlertTitle = "Fire", AlertDateTime = time, AlertMemo = memo, SeverityLevel = "High" };

        [Fact]
        public void NewFileHoldsTheOneAlertWithoutItsMemo()
        {
            var alert = NewAlert("m1", new DateTime(2026, 1, 1, 9, 0, 0), "called the guard");

            AlertsListHelpers.UpdateAlertsListXml(file, alert);

            var stored = Assert.Single(Read());
            Assert.Equal("m1", stored.MessageGuid);
            Assert.Equal("Fire", stored.AlertTitle);
            // The memo passed in is not kept: the stored alert reads back an empty string, neither
            // the memo nor null.
            Assert.Equal(string.Empty, stored.AlertMemo);
        }

        [Fact]
        public void MalformedFileIsLeftUnchangedAndClosed()
        {
            File.WriteAllText(file, "<ArrayOfAlert>");

            AlertsListHelpers.UpdateAlertsListXml(file, NewAlert("m1", new DateTime(2026, 1, 1)));

            // Opening with FileShare.None fails while any other handle is still open, so this
            // checks that the helper closed the file as well as left it unchanged.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.Equal("<ArrayOfAlert>", new StreamReader(stream).ReadToEnd());
        }

        [Fact]
        public void ExistingListKeepsTheTenLatestWithTheNewOneFirst()
        {
            var start = new DateTime(2026, 1, 1);
            // Twelve alerts dated one to twelve days after start, then ordered by guid text (m1,
            // m10, m11, m12, m2, ...), so the order in the file is not date order.
            var old = Enumerable.Range(1, 12).Select(i => NewAlert("m" + i, start.AddDays(i), "memo " + i))
                .OrderBy(a => a.MessageGuid).ToArray();
            using (var writer = new StreamWriter(file))
                new XmlSerializer(typeof(Alert[])).Serialize(writer, old);

            // The new alert is dated at start, older than all twelve, yet it still lands first.
            // The old ones come back newest first and only ten of them remain, so m2 and m1 are
            // dropped.
            AlertsListHelpers.UpdateAlertsListXml(file, NewAlert("new", start, "secret"));

            var stored = Read();
            Assert.Equal(new[] { "new", "m12", "m11", "m10", "m9", "m8", "m7", "m6", "m5", "m4", "m3" },
                stored.Select(a => a.MessageGuid));
            Assert.Equal(string.Empty, stored[0].AlertMemo);
            // Memos already in the file survive; only the newly added alert's memo is blanked.
            Assert.Equal("memo 12", stored[1].AlertMemo);
        }
    }
}
