/*
 * A position record whose fields are all held as strings, plus a flags enum recording which of
 * those fields carry valid data.
 */
using System;

namespace GPS
{
/// <summary>
/// Each member is a separate bit, so members combine with OR; for example, LATITUDE | LONGITUDE = 2
/// | 4 = 6.
/// </summary>
[Flags]
public enum _GPS_VALID
{
    UTC_TIME = 1 << 0,
    LATITUDE = 1 << 1,
    LONGITUDE = 1 << 2,
    SPEED = 1 << 3,
    HEADING = 1 << 4,
    MAGNETIC_VARIATION = 1 << 5,
    ALTITUDE_WRT_SEA_LEVEL = 1 << 6,
    ALTITUDE_WRT_ELLIPSOID = 1 << 7,
    POSITION_DILUTION_OF_PRECISION = 1 << 8,
    SATELLITE_COUNT = 1 << 9,
    SATELLITES_USED_PRNS = 1 << 10,
    SATELLITES_IN_VIEW = 1 << 11,
    SATELLITES_IN_VIEW_PRNS = 1 << 12,
    SATELLITES_IN_VIEW_ELEVATION = 1 << 13,
    SATELLITES_IN_VIEW_AZIMUTH = 1 << 14,
    SATELLITES_IN_VIEW_SIGNAL_TO_NOISE_RATIO = 1 << 15
}

public struct _GPS_POSITION
{
    /// <summary>
    /// Test a field with (ValidFields &amp; _GPS_VALID.LATITUDE) != 0; default(_GPS_POSITION) has 0
    /// here, so no field is marked valid.
    /// </summary>
    public _GPS_VALID ValidFields;
    public string UTCTime, UTCDate;
    public string Latitude, Longitude;
    public string Speed, Heading, MagneticVariation;
    public string AltitudeWRTSeaLevel, AltitudeWRTEllipsoid;
    public string PositionDilutionOfPrecision, HorizontalDilutionOfPrecision, VerticalDilutionOfPrecision;
    public string FixType, FixQuality, SelectionType;
    public string SatelliteCount, SatellitesInView;
    /// <summary>
    /// In default(_GPS_POSITION) these arrays and every string field are null, not empty.
    /// </summary>
    public string[] SatellitesUsedPRNs, SatellitesInViewPRNs;
    public string[] SatellitesInViewElevation, SatellitesInViewAzimuth, SatellitesInViewSignalToNoiseRatio;
}
}//end GPS namespace
