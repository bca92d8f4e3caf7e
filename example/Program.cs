/*
 * Command-line demo that opens a GPS receiver on the given serial port and turns on the raw
 * pass-through buffer. It polls for up to ten seconds until all four sentence types, a fix and a
 * satellite table are present, or until time runs out. It then prints the parsed fields, one row
 * per satellite, the last raw sentences and the buffered text before closing.
 */
using System;
using System.Threading;
using GPS;

// Usage: Example PORT [BAUD]. Opens the GPS on the port, waits for a cycle of data and prints it.
class Program
{
static int Main(string[] args)
{
    if (args.Length < 1)
    {
        Console.WriteLine("usage: Example PORT [BAUD]");
        // Exit code 2 marks a usage error, apart from 0 for success.
        return 2;
    }
    using GPSSerial gps = new GPSSerial();
    // Baud defaults to 4800 when no second argument is given; int.Parse throws on non-numeric
    // text.
    gps.Open(args[0], args.Length > 1 ? int.Parse(args[1]) : 4800);
    // The pass-through buffer is opened before the wait, so text received while waiting is printed
    // at the end.
    gps.NMEAOpen();

    // The loop runs 100 times at 100 ms each, about 10 s; on timeout it falls through and prints
    // whatever is present.
    for (int waited = 0; waited < 10000; waited += 100)
    {
        // The && short-circuits, so GetGpsData and GetSatellitesData run only once all four raw
        // sentences are non-empty.
        if (gps.GPGGA != "" && gps.GPGSA != "" && gps.GPGSV != "" && gps.GPRMC != "" && gps.GetGpsData(0) && gps.GetSatellitesData().GetLength(0) > 0)
            break;
        Thread.Sleep(100);
    }

    Console.WriteLine("Device: " + gps.DeviceState + ", service: " + gps.ServiceState + ", port: " + gps.DriverPrefix);
    Console.WriteLine("Latitude: " + gps.Latitude);
    Console.WriteLine("Longitude: " + gps.Longitude);
    Console.WriteLine("Sea level altitude: " + gps.SeaLevelAltitude);
    Console.WriteLine("Ellipsoid altitude: " + gps.EllipsoidAltitude);
    Console.WriteLine("Speed: " + gps.Speed);
    Console.WriteLine("Heading: " + gps.Heading);
    Console.WriteLine("Magnetic variation: " + gps.MagneticVariation);
    Console.WriteLine("PDOP: " + gps.PositionDilutionOfPrecision);
    Console.WriteLine("Fix: " + gps.FixType);
    Console.WriteLine("Satellites used: " + gps.SatelliteUsedCount);
    Console.WriteLine("Satellites in view: " + gps.SatellitesInViewCount);
    // Time is read as a tick count; 0 prints as 0001-01-01 00:00:00.
    Console.WriteLine("Time: " + new DateTime((long)gps.Time).ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
    Console.WriteLine("Data age: " + gps.DataAge + " ms");

    string[,] sats = gps.GetSatellitesData();
    Console.WriteLine("PRN  SNR  Azimuth  Elevation  Used");
    for (int i = 0; i < sats.GetLength(0); i++)
        Console.WriteLine("{0,-4} {1,-4} {2,-8} {3,-10} {4}", sats[i,0], sats[i,1], sats[i,2], sats[i,3], sats[i,4]);

    Console.WriteLine(gps.GPGGA);
    Console.WriteLine(gps.GPGSA);
    Console.WriteLine(gps.GPGSV);
    Console.WriteLine(gps.GPRMC);
    Console.WriteLine("Pass-through:");
    Console.Write(gps.NMEAReadString());

    gps.NMEAClose();
    gps.Close();
    return 0;
}
}
