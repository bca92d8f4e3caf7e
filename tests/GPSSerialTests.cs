/*
 * xUnit tests that drive GPSSerial through a pseudo-terminal created by socat. Each test gets a
 * fresh Line and GPSSerial, writes exact NMEA text into the line, and polls until a property shows
 * that the text arrived. It then asserts parsed values, raw sentences, pass-through reads and port
 * settings. Dispose releases the device first and then kills socat.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using GPS;
using Xunit;

namespace GPS.Tests
{
// A virtual serial line made with socat: the library opens Port, the test writes exact bytes to the other end.
sealed class Line : IDisposable
{
    /// <summary>
    /// A unique temporary path per instance, so tests running in parallel never share a link.
    /// </summary>
    public readonly string Port = Path.Combine(Path.GetTempPath(), "gpstest" + Guid.NewGuid().ToString("N"));
    private readonly Process socat;

    public Line()
    {
        // -u copies one way only, from stdin to the PTY; rawer turns off line processing, so the
        // bytes arrive unchanged.
        socat = Process.Start(new ProcessStartInfo("socat", "-u STDIN PTY,rawer,link=" + Port) { RedirectStandardInput = true });
        // Loops until socat has created the link, since the library cannot open the port before it
        // exists.
        while (!File.Exists(Port))
            Thread.Sleep(10);
    }

    public void Write(string text)
    {
        socat.StandardInput.BaseStream.Write(Encoding.ASCII.GetBytes(text));
        // Flush hands the bytes to socat at once instead of leaving them buffered.
        socat.StandardInput.BaseStream.Flush();
    }

    public void Dispose()
    {
        socat.Kill();
        socat.WaitForExit();
    }
}

public class GPSSerialTests : IDisposable
{
    const string GGA = "$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47";
    const string GSA = "$GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,1.3,2.1*39";
    const string GSV1 = "$GPGSV,2,1,08,01,40,083,46,02,17,308,41,12,07,344,39,14,22,228,45*75";
    const string GSV2 = "$GPGSV,2,2,08,04,30,150,44,05,55,270,47,09,10,020,30,24,60,100,48*75";
    const string RMC = "$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A";
    const string Cycle = GGA + "\r\n" + GSA + "\r\n" + GSV1 + "\r\n" + GSV2 + "\r\n" + RMC + "\r\n";

    private readonly Line line = new Line();
    private readonly GPSSerial gps = new GPSSerial();

    public void Dispose()
    {
        gps.Dispose();
        line.Dispose();
    }

    /// <summary>
    /// Opens only if not already open, so tests that call Open themselves are not reopened.
    /// </summary>
    private void Feed(string nmea, Func<bool> ready)
    {
        if (!gps.Opened)
            gps.Open(line.Port, 4800);
        line.Write(nmea);
        Until(ready);
    }

    private static void Until(Func<bool> ready)
    {
        // Waits at most 100 × 50 ms = 5 s and returns quietly on timeout, leaving the next
        // assertion to fail.
        for (int i = 0; i < 100 && !ready(); i++)
            Thread.Sleep(50);
    }

    [Fact]
    public void Connect()
    {
        Assert.Equal(0, gps.Time);
        Assert.Equal(gps.InvalidData, gps.SatellitesInViewCount);
        // Opening a nonexistent path is expected to throw UnauthorizedAccessException and leave
        // Opened false.
        Assert.Throws<UnauthorizedAccessException>(() => gps.Open("/dev/nonexistent", 4800));
        Assert.False(gps.Opened);

        gps.Open(line.Port, 4800);
        gps.GetDeviceData();
        Assert.True(gps.Opened);
        Assert.Equal("On", gps.DeviceState);
        Assert.Equal("On", gps.ServiceState);
        Assert.Equal(line.Port, gps.DriverPrefix);
        Assert.True(gps.ControlRef.IsOpen);

        gps.Close();
        Assert.False(gps.Opened);
        Assert.Equal("Off", gps.DeviceState);
        Assert.False(gps.ControlRef.IsOpen);
        gps.Dispose();
    }

    [Fact]
    public void FixAndItsAge()
    {
        // The test waits on GPRMC because it is the last sentence in Cycle.
        Feed(Cycle, () => gps.GPRMC != "");
        Assert.True(gps.GetGpsData(5000));
        // 4807.038 becomes 48 + 7.038/60 = 48.1173000, and 01131.000 becomes 11 + 31/60 =
        // 11.5166667; the altitudes 545.4 and 545.4 + 46.9 = 592.3 appear without decimals.
        Assert.Equal("48.1173000", gps.Latitude);
        Assert.Equal("11.5166667", gps.Longitude);
        Assert.Equal("545", gps.SeaLevelAltitude);
        Assert.Equal("592", gps.EllipsoidAltitude);
        Assert.Equal("022.4", gps.Speed);
        Assert.Equal("084.4", gps.Heading);
        Assert.Equal("003.1", gps.MagneticVariation);
        Assert.Equal("2.5", gps.PositionDilutionOfPrecision);
        Assert.Equal("3D", gps.FixType);
        Assert.Equal("08", gps.SatelliteUsedCount);
        // Built from RMC time 123519 and date 230394, which gives 1994-03-23 12:35:19.
        Assert.Equal(new DateTime(1994, 3, 23, 12, 35, 19).Ticks, gps.Time);
        Assert.InRange(gps.DataAge, 0, 5000);

        Thread.Sleep(200);
        // After 200 ms with no new data, a limit of 100 fails and the fields revert to
        // InvalidData.
        Assert.False(gps.GetGpsData(100));
        Assert.Equal(gps.InvalidData, gps.Latitude);
    }

    [Fact]
    public void SatellitesOnlyOnceTheirCycleIsComplete()
    {
        Feed(GGA + "\r\n" + GSA + "\r\n" + GSV1 + "\r\n", () => gps.GPGSV != "");
        gps.GetGpsData(0);
        Assert.Equal("08", gps.SatellitesInViewCount);
        // Only message 1 of 2 has arrived, so the satellite table stays empty.
        Assert.Equal(0, gps.GetSatellitesData().GetLength(0));

        Feed(GSV2 + "\r\n" + RMC + "\r\n", () => gps.GPRMC != "");
        gps.GetGpsData(0);
        string[,] sats = gps.GetSatellitesData();
        // Columns are PRN, SNR, azimuth and elevation; PRN 01 is missing from the GSA list
        // 04,05,09,12,24, so it is not used, while PRN 24 in row 7 is listed and so is used.
        Assert.Equal(new[] { "01", "46", "083", "40", "false" }, new[] { sats[0,0], sats[0,1], sats[0,2], sats[0,3], sats[0,4] });
        Assert.Equal(new[] { "24", "48", "100", "60", "true" }, new[] { sats[7,0], sats[7,1], sats[7,2], sats[7,3], sats[7,4] });
        Assert.Equal(8, sats.GetLength(0));

        Feed(string.Concat(Enumerable.Range(1, 4).Select(n => "$GPGSV,4," + n + ",13,9" + n + ",40,083,46,,,,,,,,,,,,*4B\r\n")), () => gps.GPGSV.StartsWith("$GPGSV,4,4"));
        gps.GetGpsData(0);
        Assert.Equal("93", gps.GetSatellitesData()[8,0]);
    }

    [Fact]
    public void RawSentences()
    {
        Feed(Cycle, () => gps.GPRMC != "");
        Assert.Equal(GGA, gps.GPGGA);
        Assert.Equal(GSA, gps.GPGSA);
        // GPGSV keeps only the latest GSV message, which is GSV2.
        Assert.Equal(GSV2, gps.GPGSV);
        Assert.Equal(RMC, gps.GPRMC);
    }

    [Fact]
    public void HemispheresAndStatus()
    {
        // S and W make the coordinates negative, and E makes the magnetic variation negative.
        string southWest = "$GPRMC,123519,A,4807.038,S,01131.000,W,022.4,084.4,230394,003.1,E*6A\r\n";
        Feed(southWest + southWest, () => gps.GPRMC != "");
        Assert.True(gps.GetGpsData(0));
        Assert.Equal("-48.1173000", gps.Latitude);
        Assert.Equal("-11.5166667", gps.Longitude);
        Assert.Equal("-003.1", gps.MagneticVariation);

        // Status V marks the fix invalid, so GetGpsData returns false and the fields read
        // InvalidData.
        string invalid = RMC.Replace(",A,", ",V,") + "\r\n";
        Feed(invalid + invalid, () => gps.GPRMC.Contains(",V,"));
        Assert.False(gps.GetGpsData(0));
        Assert.Equal(gps.InvalidData, gps.Latitude);
        Assert.Equal(gps.InvalidData, gps.Speed);

        string noFix = "$GPRMC,,V,,,,,,,,,,N*53\r\n";
        // Empty time and date fields leave Time at 0.
        Feed(noFix + noFix + noFix + noFix, () => gps.GPRMC == noFix.Trim());
        gps.GetGpsData(0);
        Assert.Equal(0, gps.Time);
    }

    [Fact]
    public void PassThrough()
    {
        gps.NMEAOpen();
        Assert.True(gps.NMEAOpened);
        Feed(Cycle, () => gps.GPRMC != "");
        byte[] head = new byte[6];
        // NMEAReadData returns the count of bytes copied; NMEAReadString then returns the rest, so
        // reads consume the buffer in order.
        Assert.Equal(6, gps.NMEAReadData(head, 6));
        Assert.Equal("$GPGGA", Encoding.ASCII.GetString(head));
        Assert.Equal(Cycle.Substring(6), gps.NMEAReadString());
        Assert.False(gps.NMEAOverrun);
        gps.NMEAClose();
        Assert.False(gps.NMEAOpened);
    }

    [Fact]
    public void PassThroughOverrun()
    {
        gps.Open(line.Port, 4800);
        gps.NMEAOpen();
        // Sixteen copies of Cycle are expected to exceed the pass-through buffer and set
        // NMEAOverrun.
        Feed(string.Concat(Enumerable.Repeat(Cycle, 16)), () => gps.NMEAOverrun);
        Assert.True(gps.NMEAOverrun);
    }

    [Fact]
    public void NewLineSettings()
    {
        using GpsDevice device = new GpsDevice();
        // Settings given by newsp are expected to be applied by the following Open, which
        // ControlRef then shows.
        device.newsp(line.Port, 9600, (int)Parity.Even, 7, (int)StopBits.Two);
        device.Open(line.Port, 9600);
        Assert.Equal(Parity.Even, device.ControlRef.Parity);
        Assert.Equal(7, device.ControlRef.DataBits);
        Assert.Equal(StopBits.Two, device.ControlRef.StopBits);
        line.Write(Cycle);
        Until(() => device.getgprmc != "");
        Assert.Equal("48.1173000", device.GetPosition(0).Latitude);
        device.Close();
    }

    [Fact]
    public void SentenceWhoseChecksumComesInTheNextRead()
    {
        // RMC is sent without its last checksum character; the 500 ms pause splits it across
        // reads, and the leading "A" in the next write completes it.
        Feed(GGA + "\r\n" + RMC.Substring(0, RMC.Length - 1), () => gps.GPGGA != "");
        Thread.Sleep(500);
        Feed("A\r\n" + GSA + "\r\n" + GSA + "\r\n", () => gps.GPGSA != "");
        gps.GetGpsData(0);
        Assert.Equal("48.1173000", gps.Latitude);
        Assert.Equal(RMC, gps.GPRMC);
    }
}
}
