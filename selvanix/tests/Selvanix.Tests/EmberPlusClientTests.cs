/*
 * Drives EmberPlusClient against the test device through the shared Device class. Each test takes
 * a Probe with Device.For, whose Do drops earlier reports and runs the calls, and Integer, String
 * or Source then waits up to five seconds for a matching report. Integer reports arrive as ushort,
 * so a negative device value shows as its 16-bit pattern.
 */
using System.Threading;
using Xunit;

namespace Selvanix.Tests
{
    /// <summary>
    /// EmberPlusClient as the host calls it, against the device stand-in. Tests that change a value
    /// put it back, so the tree's values hold for the tests that read them.
    /// </summary>
    public class EmberPlusClientTests
    {
        [Fact]
        public void InitialiseReportsTheMasterUpWhileTheBackupFailsToConnect()
        {
            // The backup's connect is tried, and reported, every 200 ms; reports from while the
            // master link came up are passed over.
            Thread.Sleep(300);
            while (Device.Links.TryTake(out _)) { }
            Thread.Sleep(1000);
            string[] reports = Device.Links.ToArray();
            // At one connect attempt every 200 ms, a second of waiting gives at least three
            // reports, each with master up and backup down.
            Assert.True(reports.Length >= 3);
            Assert.All(reports, report => Assert.Equal("1,0", report));
            // The client Device initialised is expected to report LicenceIsOk as 0.
            Assert.Equal(0, Device.First.LicenceIsOk);
        }

        [Fact]
        public void GetDirectoryDeliversTheCurrentIntegerAndString()
        {
            // The gain at 1.1 holds -20, which arrives as 65536 - 20 = 65516.
            Assert.Equal(65516, Device.For("1.1").Do(c => { c.SetParameterPath("1.1"); c.GetDirectory("1.1"); }).Integer());
            Assert.Equal("Studio A", Device.For("1.2").Do(c => { c.SetParameterPath("1.2"); c.GetDirectory("1.2"); }).String());
        }

        [Fact]
        public void SetIntegerValueReachesTheDeviceAndComesBack()
        {
            var gain = Device.For("1.1");
            // Integer(v => v == 7) passes over other reports until the echo of 7 arrives.
            gain.Do(c => { c.SetParameterPath("1.1"); c.SetSignedness(0); c.SetIntegerValue(7); }).Integer(v => v == 7);
            Assert.Equal(7, gain.Do(c => c.GetDirectory("1.1")).Integer());
            // Signed 65516 is -20 again, restoring the gain.
            gain.Do(c => { c.SetSignedness(1); c.SetIntegerValue(65516); }).Integer(v => v == 65516);
        }

        [Fact]
        public void SetStringValueReachesTheDeviceAndComesBack()
        {
            var label = Device.For("1.2");
            label.Do(c => { c.SetParameterPath("1.2"); c.SetStringValue("Studio B"); }).String(v => v == "Studio B");
            Assert.Equal("Studio B", label.Do(c => c.GetDirectory("1.2")).String());
            label.Do(c => c.SetStringValue("Studio A")).String(v => v == "Studio A");
        }

        [Fact]
        public void GetParameterContainerDirectoryIsAnswered()
        {
            Assert.Equal("Studio A", Device.For("1.2").Do(c => { c.SetParameterPath("1.2"); c.GetParameterContainerDirectory(); }).String());
        }

        [Fact]
        public void MatrixGetDirectoryReportsTheSourceOfTheTarget()
        {
            var other = new Probe().Do(c => { c.SetMatrixParameterPath("1.4"); c.SetMatrixSourceAndTarget(0, 0); });
            // A second client on the same matrix path also gets the report of source 1 from the
            // router's GetDirectory.
            var router = Device.For("1.4").Do(c => { c.SetMatrixParameterPath("1.4"); c.SetMatrixSourceAndTarget(0, 0); c.GetDirectory("1.4"); });
            Assert.Equal(1, router.Source());
            Assert.Equal(1, other.Source());
        }

        [Fact]
        public void ConnectSourceToTargetChangesTheCrosspoint()
        {
            var router = Device.For("1.4");
            router.Do(c => { c.SetMatrixParameterPath("1.4"); c.ConnectSourceToTarget(3, 2); }).Source(s => s == 2);
            // The second connect brings source 1 back, and the GetDirectory that follows confirms
            // it.
            router.Do(c => c.ConnectSourceToTarget(3, 1)).Source(s => s == 1);
            Assert.Equal(1, router.Do(c => { c.SetMatrixSourceAndTarget(3, 0); c.GetDirectory("1.4"); }).Source());
        }

        [Fact]
        public void DisconnectSourceFromTargetIsAnswered()
        {
            var router = Device.For("1.4").Do(c => { c.SetMatrixParameterPath("1.4"); c.SetMatrixSourceAndTarget(2, 0); c.DisconnectSourceFromTarget(2, 0); });
            Assert.Equal(0, router.Source());
        }

        [Fact]
        public void ANegativeValueArrivesWrappedSignedOrNot()
        {
            var gain = Device.For("1.1");
            // Whichever signedness is set, -20 reaches the probe as the same pattern, 65516.
            Assert.Equal(65516, gain.Do(c => { c.SetParameterPath("1.1"); c.SetSignedness(1); c.GetDirectory("1.1"); }).Integer());
            Assert.Equal(65516, gain.Do(c => { c.SetSignedness(0); c.GetDirectory("1.1"); }).Integer());
        }

        [Fact]
        public void ALongAndAnEmptyStringComeBack()
        {
            var label = Device.For("1.2");
            string longText = new string('x', 150);
            // At 150 octets the string needs BER's long length form; the last step restores
            // "Studio A".
            label.Do(c => { c.SetParameterPath("1.2"); c.SetStringValue(longText); }).String(v => v == longText);
            label.Do(c => c.SetStringValue("")).String(v => v == "");
            label.Do(c => c.SetStringValue("Studio A")).String(v => v == "Studio A");
        }

        [Fact]
        public void RangedValuesReachTheDeviceAsRealsAndReceivedRealsAreScaled()
        {
            var level = Device.For("1.5");
            // A zero-width range falls back to 0..65535, so 0 sends a real 0.
            level.Do(c => { c.SetParameterPath("1.5"); c.SetSignedness(0); c.SetRange(0, 0, 0, 0); c.SetRangedValue(0); }).Integer(v => v == 0);
            // If the device holds 0 on a -90..10 scale, 0 is 90/100 of the way, and 0.9 × 65535 =
            // 58981.5 is reported as 58981.
            Assert.Equal(58981, level.Do(c => { c.SetRange(0, 65535, -90, 10); c.GetDirectory("1.5"); }).Integer());
            // 32767 is 0.4999924 of 65535, giving -40.00076 on the scale; the trip through a real
            // may move it by a count or two.
            Assert.InRange(level.Do(c => c.SetRangedValue(32767)).Integer(), 32765, 32769);
            // Signed, 32768 is -32768: the lower bound, -90, which comes back as 32768.
            Assert.Equal(32768, level.Do(c => { c.SetSignedness(1); c.SetRangedValue(32768); }).Integer());
        }

        [Fact]
        public void GetDirectoryOfANodeWithAFunctionDeliversTheParameterAfterIt()
        {
            Assert.Equal(3, Device.For("1.6.2").Do(c => { c.SetParameterPath("1.6.2"); c.GetDirectory("1.6"); }).Integer());
        }
    }
}
