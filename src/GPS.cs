/*
 * Reads NMEA sentences from a serial GPS receiver and exposes the latest fix as strings. GpsDevice
 * owns a SerialPort, and its DataReceived handler copies incoming bytes into a parse buffer and,
 * while NMEA pass-through is open, into a second buffer for raw reads. parsedata cuts complete
 * "$...*hh" sentences out of the parse buffer and sends GPGSV, GPGGA, GPRMC and GPGSA to parsers.
 * These parsers fill one shared _GPS_POSITION and set or clear bits in its ValidFields. GPSSerial
 * wraps one GpsDevice: call Open, then GetGpsData to refresh its snapshot before reading
 * properties, each of which returns "-9999" when its validity bit is clear.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Globalization;

namespace GPS
{
public class GPSSerial : IDisposable
{
private GpsDevice gps;
private _GPS_POSITION gpsdata;
/// <summary>
/// Scratch buffer reused by NMEAReadString, so one call returns at most 1024 bytes.
/// </summary>
private byte[] nmeabytes; 

/// <summary>
/// Fixed en-US culture so '.' is always the decimal separator when parsing and formatting, whatever
/// the machine locale.
/// </summary>
private CultureInfo cul = new CultureInfo("en-US",false);

public GPSSerial()
{
    nmeabytes = new byte[1024];
    
    if(gps != null)
    {
        Close();
    }
    
    gps = new GpsDevice();
}

public void Close()
{
    gps.Close();
}

public string InvalidData {
get{
    return "-9999";
}    
}

public void Open(string com,int baudrate)
{
    gps.Open(com,baudrate);
}
    
public void GetDeviceData(){
}

/// <summary>
/// age is in milliseconds and 0 turns the age check off. Example: with age 2000 and the last
/// sentence 3000 ms old, every validity bit is cleared and this returns false.
/// </summary>
public bool GetGpsData(int age)
{
    gpsdata = gps.GetPosition(age);
    return  ( gpsdata.ValidFields != 0 );
}

public double DataAge{ 
get{
    return gps.DataAge;
}
}

public double DLLVersion{
get{
    return 1.3;
}
}

public string GPGGA{
get{
    return gps.getgpgga;
}
}

public string GPGSA{
get{
    return gps.getgpgsa;
}
}

public string GPGSV{
get{
    return gps.getgpgsv;
}
}

public string GPRMC{
get{
    return gps.getgprmc;
}
    
}
 
public bool Opened{
get{
    return gps.Opened;    
}
}

public string DeviceState{
get{
    // Reflects the parse flag set by Open, not a check of the physical port.
    return Opened ? "On" : "Off";
}
}

public string ServiceState{
get{
    return "On";
}
}

public string DriverPrefix{
get{
    return gps.ControlRef.PortName;
}
}



public string SatellitesInViewCount
{
get{
    return SatellitesInViewCountValid ? ( gpsdata.SatellitesInView ) : InvalidData;
}
}

private bool SatellitesInViewCountValid
{
get {
     return !((gpsdata.ValidFields & _GPS_VALID.SATELLITES_IN_VIEW) == 0) ;
    }
}

/// <summary>
/// Each row is PRN, signal-to-noise, azimuth, elevation, and "true"/"false" for use in the fix. The
/// result is an empty 0x5 array unless the last GSV message of a cycle set the PRN flag.
/// </summary>
public string[,] GetSatellitesData()
{
    string[,] retstring;
    int satellite,j;
 
    bool valid = SatellitesIdValid && gpsdata.SatellitesInViewPRNs != null; 
    if(!valid) 
      return new string[0,5];  

    // Row count is capped by the 12-slot arrays: 14 satellites in view still yields 12 rows.
    retstring = new string [Math.Min(int.Parse(gpsdata.SatellitesInView,cul),gpsdata.SatellitesInViewPRNs.Length),5];
    
    for (satellite = 0; satellite < retstring.GetLength(0); satellite ++)
    {
        retstring[satellite,0] = gpsdata.SatellitesInViewPRNs[satellite];        
        retstring[satellite,1] = gpsdata.SatellitesInViewSignalToNoiseRatio[satellite];
        retstring[satellite,2] = gpsdata.SatellitesInViewAzimuth[satellite];
        retstring[satellite,3] = gpsdata.SatellitesInViewElevation[satellite];
        retstring[satellite,4] = "false"; // this sat is not used for fix 

         
        // A non-numeric used count, or one above the 12 used slots, throws here and is swallowed,
        // so the row keeps "false" unless a match was found first.
        try
        {
        
            for (j=0 ;j< int.Parse(gpsdata.SatelliteCount,cul);j++)
            {
             
                // PRNs are compared as text, exactly as the receiver sent them.
                if(gpsdata.SatellitesUsedPRNs[j] == retstring[satellite,0])
                {
                  retstring[satellite,4] = "true"; // this sat is used for fix 
                  break;
                }
            }            
        }
        catch { }
    }
return retstring;
}

private bool SatellitesIdValid
{
get {
     return !((gpsdata.ValidFields & _GPS_VALID.SATELLITES_IN_VIEW_PRNS ) == 0);
    }
}   

private bool SatellitesAzimuthValid
{
get {
     return !((gpsdata.ValidFields & _GPS_VALID.SATELLITES_IN_VIEW_AZIMUTH ) == 0);
    }
}   

private bool SatellitesElevationsValid
{
get
    {
     return !((gpsdata.ValidFields & _GPS_VALID.SATELLITES_IN_VIEW_ELEVATION ) == 0);
    }
}   

private bool SatellitesSignalToNoiseValid
{
get
    {
     return !((gpsdata.ValidFields & _GPS_VALID.SATELLITES_IN_VIEW_SIGNAL_TO_NOISE_RATIO) == 0);
    }
}

public string SatelliteUsedCount
{
get {
    return SatelliteUsedCountValid ? ( gpsdata.SatelliteCount) : InvalidData ;
    }
}

private bool SatelliteUsedCountValid
{
get {
     return !((gpsdata.ValidFields & _GPS_VALID.SATELLITE_COUNT ) == 0);
    }
}


private bool SatellitesUsedIdsValid
{
get {
     return !((gpsdata.ValidFields & _GPS_VALID.SATELLITES_USED_PRNS) == 0);
    }
}

/// <summary>
/// Joins the GPRMC time (hhmmss) and date (ddmmyy) into DateTime ticks, or returns 0 if either is
/// missing. Example: "123519" and "230394" become "23/03/94-12:35:19". Only the first six time
/// characters are used, so fractional seconds are dropped.
/// </summary>
public double Time
{
get {
    string time = gpsdata.UTCTime;    
    string date = gpsdata.UTCDate;
    if( string.IsNullOrEmpty(time) || string.IsNullOrEmpty(date))    
       return 0;
    time = time.Substring(0,2) + ":" + time[2] + time[3] + ":" + time[4] + time[5];        
    date = date.Substring(0,2) + "/" + date[2] + date[3] + "/" + date[4] + date[5];
    return DateTime.ParseExact(date + "-" + time , "dd/MM/yy-HH:mm:ss", cul).Ticks;    
    }
}

private bool TimeValid
{
get {
     return !((gpsdata.ValidFields & _GPS_VALID.UTC_TIME) == 0);
    }
}

public string Speed
{
get {
    // Raw GPRMC speed text; its bit, like most fix bits, follows the GPRMC status field through
    // FIXFLAGS.
    return SpeedValid ? gpsdata.Speed : InvalidData;
    }
}

private bool SpeedValid
{
get {
     return !((gpsdata.ValidFields & _GPS_VALID.SPEED ) == 0);
    }
}

public string SeaLevelAltitude
{
get{
    // Already rounded to whole units by getGPGGA. Its validity comes from the GPRMC status, not
    // from GPGGA.
    return SeaLevelAltitudeValid ? gpsdata.AltitudeWRTSeaLevel : InvalidData ;
}
}

private bool SeaLevelAltitudeValid
{
get {
     return !((gpsdata.ValidFields & _GPS_VALID.ALTITUDE_WRT_SEA_LEVEL ) == 0);
    }
}

public string EllipsoidAltitude
{
get{
    return EllipsoidAltitudeValid ? gpsdata.AltitudeWRTEllipsoid : InvalidData ;
  }
}

private bool EllipsoidAltitudeValid
{
get {
     return !((gpsdata.ValidFields & _GPS_VALID.ALTITUDE_WRT_ELLIPSOID ) == 0);
    }
}

public string Latitude
{
get {
    // Decimal degrees with seven places, negative for south.
    return LatitudeValid ? gpsdata.Latitude : InvalidData ;
}
}

private bool LatitudeValid
{
get {
     return !((gpsdata.ValidFields & _GPS_VALID.LATITUDE ) == 0);
    }
}

public string Longitude
{
get {
    return LongitudeValid ? gpsdata.Longitude : InvalidData;
    }
}

private bool LongitudeValid
{
get {
     return !((gpsdata.ValidFields & _GPS_VALID.LONGITUDE ) == 0);
    }
}

public string Heading
{
get{
    return HeadingValid ? gpsdata.Heading : InvalidData;
    }
}

private bool HeadingValid
{
get {
     return !((gpsdata.ValidFields & _GPS_VALID.HEADING ) == 0);
    }
}

public string MagneticVariation
{
get{
    // East variation carries a leading "-".
    return MagneticVariationValid ? gpsdata.MagneticVariation : InvalidData;
    }
}

private bool MagneticVariationValid
{
get {
     return !((gpsdata.ValidFields & _GPS_VALID.MAGNETIC_VARIATION ) == 0);
    }
}

public string PositionDilutionOfPrecision
{
get {
    return PositionDilutionOfPrecisionValid ? gpsdata.PositionDilutionOfPrecision : InvalidData ;
}
}

private bool PositionDilutionOfPrecisionValid
{
get {
     return !((gpsdata.ValidFields & _GPS_VALID.POSITION_DILUTION_OF_PRECISION ) == 0);
    }   
}

public string FixType
{   
get{ 
    // GPGSA fix type "1" (no fix) and any other value fall through to "Unknown".
    switch(gpsdata.FixType)
    {
    case "2":
        return "2D";
   
    case "3":
        return "3D";
    }
    return "Unknown";
    }
}


#region NMEA Stuff
public void NMEAClose()
{ 
  gps.NMEAClose();
}   

public void NMEAOpen()
{ 
  gps.NMEAOpen();
}   
 
/// <summary>
/// Drains up to bytestoread bytes from the pass-through buffer, which must be opened with NMEAOpen
/// first.
/// </summary>
public int NMEAReadData(byte[] buffer,int bytestoread)
{
  return gps.NMEARead(buffer,bytestoread);
}

public string NMEAReadString()
{ 
  int read;
  read = gps.NMEARead(nmeabytes,nmeabytes.Length);
  return Encoding.ASCII.GetString(nmeabytes,0,read);
}


public bool NMEAOpened
{ 
     get { return gps.NMEAOpened; }
}

public bool NMEAOverrun
{  
     get { return gps.NMEAOverrun; }
}

public SerialPort ControlRef
{
get{
    
    return gps.ControlRef;
}
}
#endregion NMEA Stuff

public void Dispose()
{
    gps.Dispose();
}
}

public class GpsDevice:IDisposable 
{
	/// <summary>
	/// Size of every per-satellite array. GSV entries past slot 11 are dropped, and GSA always
	/// reads 12 PRN fields.
	/// </summary>
	private const int GPS_MAX_SATELLITES = 12;

	private _GPS_POSITION gpsdata= new _GPS_POSITION();
    /// <summary>
    /// Bits set or cleared together by the GPRMC status. It includes altitude and DOP bits even
    /// though GPGGA and GPGSA fill those values.
    /// </summary>
    private _GPS_VALID FIXFLAGS;
	
    private SerialPort sp;
	
	/// <summary>
	/// Time of the last complete sentence. Starting at DateTime(0) makes data count as very old
	/// until the first sentence arrives.
	/// </summary>
	private DateTime lastdata;

	private bool nmeaopen;
	private bool nmeaoverrun;
	private bool parseopen;

	/// <summary>
	/// Pass-through buffer: nmeaptr counts the valid bytes, which always start at index 0.
	/// </summary>
	private byte[] nmeabuffer;
	private int nmeaptr;
	/// <summary>
	/// Accumulates raw bytes until whole sentences can be cut out, with parseptr as the fill count.
	/// </summary>
	private byte[] parsebuffer;
	private int parseptr;
	
private String gpgga,gpgsa,gpgsv,gprmc;
private CultureInfo cul = new CultureInfo("en-US",false);

public GpsDevice()
{
    gpsdata = new _GPS_POSITION();
	gpsdata.SatellitesUsedPRNs = new string[GPS_MAX_SATELLITES];
	gpsdata.SatellitesInViewPRNs = new string[GPS_MAX_SATELLITES];
	gpsdata.SatellitesInViewElevation = new string[GPS_MAX_SATELLITES];
	gpsdata.SatellitesInViewAzimuth = new string[GPS_MAX_SATELLITES];
	gpsdata.SatellitesInViewSignalToNoiseRatio = new string[GPS_MAX_SATELLITES];
	gpsdata.ValidFields = 0;

	FIXFLAGS = _GPS_VALID.LATITUDE |
		_GPS_VALID.LONGITUDE |
		_GPS_VALID.SPEED |
		_GPS_VALID.HEADING |
		_GPS_VALID.MAGNETIC_VARIATION |
		_GPS_VALID.ALTITUDE_WRT_SEA_LEVEL |
		_GPS_VALID.ALTITUDE_WRT_ELLIPSOID |
		_GPS_VALID.POSITION_DILUTION_OF_PRECISION;
	
	gpsdata.SatelliteCount = "0";
	gpsdata.SatellitesInView = "0";

	// Defaults to COM1, 4800 baud, 8N1; the port stays closed until Open.
	newsp ("COM1",4800,0,8,1);

	nmeaopen = false;
	parseopen = false;
	nmeabuffer = new byte[4096];
	nmeaptr = 0;
	parsebuffer = new byte[4096];
	parseptr = 0;

	lastdata = new DateTime(0);
	gpgga = "";
    gpgsa = "";
    gpgsv = "";
    gprmc = "";
}

public void Open(string com,int baudrate)
{
    
    // If the port is already open, the name and baud rate are left unchanged. Setting PortName on
    // an open SerialPort would throw.
    if(!sp.IsOpen)
    {
	sp.PortName = com;
    sp.BaudRate = baudrate;
	sp.Open();
    }
    
    parseopen = true;
	
}

public void Close()
{
    
    // Equivalent to parseopen && !nmeaopen, so the port stays open while an NMEA reader still uses
    // it.
    if( !(nmeaopen || !parseopen) )
    {
        sp.Close();
    }
    parseopen = false;
}

public _GPS_POSITION GetPosition(int maxage)
{
	// The cleared bits stay cleared until new sentences set them again.
	if ((DateTime.Now-lastdata).Ticks > maxage*TimeSpan.TicksPerMillisecond && maxage !=0 )
		gpsdata.ValidFields = 0;
	return this.gpsdata;
}

public bool Opened
{
    get{
        return (parseopen);
    }
}

public double DataAge{
   get
   {
       // Integer division truncates to whole milliseconds.
       return  (DateTime.Now-lastdata).Ticks / TimeSpan.TicksPerMillisecond;
   } 
}   

public string getgpgga
{
    get
    {
        return gpgga;
    }
}

public string getgpgsa
{
    get
    {
        return gpgsa;
    }
}

public string getgpgsv
{
    get
    {
        return gpgsv;
    }
}

public string getgprmc
{
    get
    {
        return gprmc;
    }    
}


public void NMEAOpen()
{
	// Resetting the pointer discards old bytes, so only data arriving after this call is captured.
	nmeaopen = true;
	nmeaptr = 0;
	nmeaoverrun = false;
}

public void NMEAClose()
{
	nmeaopen = false;
}

public int NMEARead(byte[] buffer,int bytestoread)
{
	int bytesread;

	// datareceived runs on a SerialPort worker thread and takes the same lock before writing the
	// buffer.
	lock (this)
	{
		bytesread = Math.Min(bytestoread,nmeaptr);
		Buffer.BlockCopy(nmeabuffer,0,buffer,0,bytesread);
		nmeaptr -= bytesread;
		// Moves the unread rest to the front. Example: with 100 buffered and 40 read, bytes 40..99
		// move to 0..59 and nmeaptr becomes 60.
		Buffer.BlockCopy(nmeabuffer,bytesread,nmeabuffer,0,nmeaptr);
		return bytesread;
    }
}

public bool NMEAOpened
{
	get { return nmeaopen; }
}

public bool NMEAOverrun
{
	get { return nmeaoverrun; }
}

public void newsp(string comport,int baudrate,int parity,int databits,int stopbits)
{
	// Unhooks and closes any previous port before it is replaced; on the first call from the
	// constructor sp is null.
	Dispose();
	sp = new SerialPort(comport,baudrate,(Parity)parity,databits,(StopBits)stopbits);
	sp.RtsEnable = true;
	sp.DtrEnable = true;
	sp.Encoding = Encoding.ASCII;
	sp.ReadTimeout = 100;
	sp.WriteTimeout = 100;
	// Raises DataReceived about every 20 ms of traffic: 4800 baud gives a 96-byte threshold.
	sp.ReceivedBytesThreshold = baudrate / 50;
	sp.DataReceived += new SerialDataReceivedEventHandler(datareceived);
}

public SerialPort ControlRef
{
get{
    
    return this.sp;
}
}


private void datareceived(object sender,SerialDataReceivedEventArgs e)
{
	byte[] buffer;
	int bytesavailable = sp.BytesToRead;
    if (bytesavailable > 0)
    {
        buffer = new byte[bytesavailable];
        sp.Read(buffer,0,buffer.Length);

        lock (this)
        {
            if (nmeaopen)
            {
                // If new bytes do not fit, everything buffered is discarded and the newest bytes
                // are kept. Example: 4000 buffered plus 200 arriving leaves only those 200 bytes
                // and sets the overrun flag.
                int bytesfree = nmeabuffer.Length - nmeaptr;
                if (bytesfree >= bytesavailable)
                {
                    Buffer.BlockCopy(buffer, 0, nmeabuffer, nmeaptr, bytesavailable);
                    nmeaptr += bytesavailable;
                }
                else
                {
                    int bytestokeep = Math.Min(bytesavailable, nmeabuffer.Length);
                    Buffer.BlockCopy(buffer, bytesavailable - bytestokeep, nmeabuffer, 0, bytestokeep);
                    nmeaptr = bytestokeep;
                    nmeaoverrun = true;
                }
            }
        }

        // Bytes that do not fit in the parse buffer's free space are dropped.
        int bytestocopy = Math.Min(bytesavailable, parsebuffer.Length - parseptr);
        Buffer.BlockCopy(buffer, 0, parsebuffer, parseptr, bytestocopy);
        parseptr += bytestocopy;

        parsedata();
    }
}

private void parsedata()
{
	string line="";

	while (true)
	{
		// Both searches start at 0. A sentence is complete once a '*' after the '$' is followed by
		// two checksum characters.
		int dollar = Array.IndexOf(parsebuffer,(byte)'$',0,parseptr);	
		int star = Array.IndexOf(parsebuffer,(byte)'*',0,parseptr);

		if (dollar>=0 && star > dollar && parseptr > star+2)
		{
			lastdata = DateTime.Now;
			// Length star-dollar+3 keeps "*hh". Example: '$' at 0 and '*' at 10 copy 13
			// characters.
			line = Encoding.ASCII.GetString(parsebuffer,dollar,star-dollar+3);
			// Only bytes through the '*' are removed. The checksum and line end stay in front
			// until a later pass discards them.
			Buffer.BlockCopy(parsebuffer,star+1,parsebuffer,0,parseptr-star-1);
			parseptr -= star+1;

			char[] splitchars = {',','*'};
			// Splitting on '*' makes the checksum the last item. Tags other than the four GP
			// sentences below are ignored.
			string[] items = line.Split(splitchars);
			switch (items[0])
			{
				case "$GPGSV":
					gpgsv = line;
					getGPGSV (items);
					break;
				case "$GPGGA":
					gpgga = line;
					getGPGGA (items);
					break;
				case "$GPRMC":
					gprmc = line;
					getGPRMC (items);
					break;
				case "$GPGSA":
					gpgsa = line;
					getGPGSA (items);
					break;
			}
		}

		else if (star >= 0 && star < dollar)
		{
			Buffer.BlockCopy(parsebuffer,star+1,parsebuffer,0,parseptr-star-1);
			parseptr -= star+1;
		}
		else if (dollar < 0)
		{
			// With no '$' nothing in the buffer can start a sentence, so the buffer is emptied.
			parseptr = 0;
			break;
		}
		else 
			break;
	}
}

/// <summary>
/// Fields: [1] total messages, [2] message number, [3] satellites in view, then up to four groups
/// of PRN, elevation, azimuth and SNR.
/// </summary>
private void getGPGSV(string[] items)
{
	int count;
	
	// Read Number of Satellites In View
	try
	{
		gpsdata.SatellitesInView = items[3];
		if (items[3] != "" && int.Parse(items[3],cul) > 0)
			SetFlag(_GPS_VALID.SATELLITES_IN_VIEW);
		else
			ClearFlag(_GPS_VALID.SATELLITES_IN_VIEW);
	}
	catch
	{
		gpsdata.SatellitesInView = "0";
		ClearFlag(_GPS_VALID.SATELLITES_IN_VIEW);
		return;
	}

	// Read Satellites Data
	try
	{
		// Example: message 2 with 10 in view gives index 4 and count min(6,4)=4, filling slots
		// 4..7. Message 3 fills slots 8..9.
		int index = (int.Parse(items[2],cul)-1)*4;
		count = int.Parse(items[3],cul) - index;
		count = count > 4 ? 4 : count;
		
        for(int i=index,k=0;i<index+count && i<GPS_MAX_SATELLITES;i++, k += 4)
        {
            gpsdata.SatellitesInViewPRNs[i] = items[4+k];
            gpsdata.SatellitesInViewElevation[i] = items[5+k];
            gpsdata.SatellitesInViewAzimuth[i] = items[6+k];
            gpsdata.SatellitesInViewSignalToNoiseRatio[i] = items[7+k];
        }    
        
		// The PRN flag is set only on the last message of a cycle; otherwise it keeps its earlier
		// state.
		if (items[1] == items[2])
		{
            SetFlag (_GPS_VALID.SATELLITES_IN_VIEW_PRNS);
		}
	}
	catch
	{
		ClearFlag (_GPS_VALID.SATELLITES_IN_VIEW_PRNS);
	}
}

/// <summary>
/// Fields: [6] fix quality, [7] satellites used, [9] altitude above sea level, [11] geoid
/// separation.
/// </summary>
private void getGPGGA(String[] items)
{
	if (items.Length < 12)
		return;

	gpsdata.FixQuality = items[6];
	gpsdata.SatelliteCount = items[7];

	//Set SATELLITE_COUNT flag?
	try
	{
		if (items[7] != "" && int.Parse(items[7],cul) > 0)
			SetFlag (_GPS_VALID.SATELLITE_COUNT);
		else
			ClearFlag (_GPS_VALID.SATELLITE_COUNT);
	}
	catch
	{
		gpsdata.SatelliteCount = "0";
		ClearFlag (_GPS_VALID.SATELLITE_COUNT);
	}

	try
	{
		gpsdata.AltitudeWRTSeaLevel = double.Parse(items[9],cul).ToString("f0",cul);
		// Ellipsoid altitude is the sum, rounded: 545.4 + 46.9 gives "592".
		gpsdata.AltitudeWRTEllipsoid = (double.Parse(items[9],cul) + double.Parse(items[11],cul)).ToString("f0",cul);
	}
	catch
	{
		gpsdata.AltitudeWRTSeaLevel = "-9999";
		gpsdata.AltitudeWRTEllipsoid = "-9999";
	}
}

/// <summary>
/// Fields: [1] time, [2] status A/V, [3]/[4] latitude, [5]/[6] longitude, [7] speed, [8] heading,
/// [9] date, [10]/[11] magnetic variation.
/// </summary>
private void getGPRMC(String[] items)
{	
	if (items.Length < 12)
		return;

	gpsdata.UTCTime = items[1];
	double lat,lon,degrees;
	if (items[2] == "A")
		SetFlag(FIXFLAGS);
	else
		ClearFlag(FIXFLAGS);
	
	
	try
	{
		// Converts ddmm.mmmm to degrees. Example: 4807.038 becomes 48.07038, then 48 + 7.038/60 =
		// 48.1173.
		lat = double.Parse(items[3],cul)/100;
		lon = double.Parse(items[5],cul)/100;
	
		degrees = (int) lat;
		lat =  (lat-degrees) * 100 / 60 + degrees;
	
		degrees = (int) lon;
		lon = (lon-degrees) * 100 / 60 + degrees;

		if (items[4] == "S")
		{
			lat = - lat;	
		}
		if (items[6] == "W")
		{
			lon = - lon;
		}
				
		gpsdata.Latitude = lat.ToString("f7",cul);
		gpsdata.Longitude = lon.ToString("f7",cul);
	}
	catch
	{
		gpsdata.Latitude = "-9999";
		gpsdata.Longitude = "-9999";
	}

	gpsdata.Speed = items[7];
	gpsdata.Heading = items[8];
	gpsdata.UTCDate = items[9];
	gpsdata.MagneticVariation = items[10];
	if (items[11] == "E")
	gpsdata.MagneticVariation = "-" + gpsdata.MagneticVariation;
}

/// <summary>
/// Fields: [1] selection mode, [2] fix type, [3..14] twelve PRN slots, [15..17] position,
/// horizontal and vertical DOP.
/// </summary>
private void getGPGSA(String[] items)
{	
	if (items.Length < 18)
		return;
    
	gpsdata.SelectionType = items[1];
	gpsdata.FixType = items[2];

    int valid = 0;
    
	// Moves non-empty PRNs to the front and fills the rest with "0". Example: "04","","07" becomes
	// "04","07","0". Writes go to index valid ≤ i, so no later reset overwrites them.
	for(int i=0;i<GPS_MAX_SATELLITES;i++)
	{
        gpsdata.SatellitesUsedPRNs[i] = "0";

		if (items[i+3] != "")
		{
            gpsdata.SatellitesUsedPRNs[valid] = items[i+3];
            valid++;
		}
	}
	
	gpsdata.PositionDilutionOfPrecision = items[15];
	gpsdata.HorizontalDilutionOfPrecision = items[16];
	gpsdata.VerticalDilutionOfPrecision = items[17];
}

private void ClearFlag(_GPS_VALID flag)
{
	gpsdata.ValidFields = gpsdata.ValidFields & (~flag);
}

private void SetFlag(_GPS_VALID flag)
{
	gpsdata.ValidFields = gpsdata.ValidFields | flag;
}
#region IDisposable Members

/// <summary>
/// Also called by newsp before a port is replaced. It removes the handler and closes the port but
/// leaves sp set.
/// </summary>
public void Dispose()
{
    if(sp !=null)
    {
         sp.DataReceived -= new SerialDataReceivedEventHandler(datareceived);
         if(sp.IsOpen) 
           sp.Close();
    }
}  
 #endregion IDisposable Members
}

}//end GPS namespace
