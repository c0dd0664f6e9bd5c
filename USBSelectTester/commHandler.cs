/*
 * Talks to one controller either over a serial port, using text commands, or over a WinUSB device,
 * using one-byte USBCMD codes in 64-byte packets. FindUSBControllerDevice should run first: it
 * sets version to 2 when the matching USB device is present and to 1 otherwise, and most work
 * methods branch on version. On the USB path, each exchange writes an out packet and reads one
 * reply inside Task.Run, bounded by Wait with a timeout, then decodes fixed byte offsets into the
 * shared ControllerData cd. On the serial path, connect opens the port and checks the reply, and
 * later calls write command strings and read newline-terminated replies into responseString.
 * ConnectSuccess and Disconnect are raised only when commConnected agrees with them.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.IO.Ports;
using System.IO;
using AnalogueLaptopProg7;
using System.Collections.Generic;
using MadWizard.WinUSBNet;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// Analogue Controller Communication Handler
/// </summary>

namespace USBSelectTester
{
  /// <summary>
  /// Holds the state of one connection. The serial members (port, comPort, responseString) and the
  /// USB members (usb_controller, devices, USBIndex) exist side by side, and version selects which
  /// set each call uses.
  /// </summary>
  public class commHandler
  {
    public enum PARITY : byte { NONE, ODD, EVEN }
    /// <summary>
    /// Values are implicit and sequential from 0 (SC_COMM_FW_VERSION is 24), and the byte sent on
    /// USB is the member's position. Reordering or inserting members changes every code sent and
    /// checked on USB.
    /// </summary>
    public enum USBCMD : byte
    {
      SC_COMM_ERASE,            //SC_COMM_ERASE
      SC_COMM_OPEN,             //SC_COMM_OPEN
      SC_COMM_SETUP,            //SC_COMM_SETUP
      SC_COMM_GET,              //SC_COMM_GET
      SC_COMM_DIAG,             //SC_COMM_DIAG
      SC_COMM_CAL,              //SC_COMM_CAL
      SC_COMM_UNLATCH,          //SC_COMM_UNLATCH
      SC_COMM_CFG,              //SC_COMM_CFG
      SC_COMM_CGT,              //SC_COMM_CGT
      SC_COMM_SDATA,            //SC_COMM_SDATA
      SC_COMM_READY,            //SC_COMM_READY
      SC_COMM_OK,               //SC_COMM_OK
      SC_ERASED,                //SC_ERASED
      SC_COMM_CFGOK,            //SC_COMM_CFGOK
      SC_SETUP_OK,              //SC_SETUP_OK
      SC_COMM_SETTIME,          //SC_COMM_SETTIME
      SC_COMM_GETTIME,          //SC_COMM_GETTIME
      SC_COMM_GETMODBUS,        //SC_COMM_GETMODBUS
      SC_COMM_SENDMODBUS,       //SC_COMM_SENDMODBUS
      SC_COMM_GET10MIN,         //SC_COMM_GET10MIN
      SC_COMM_RATECHECK,        //SC_COMM_RATECHECK
      SC_COMM_RATEGET,          //SC_COMM_RATEGET
      SC_COMM_NTCCURVE,         //SC_COMM_NTCCURVE
      SC_COMM_NEWNTCCURVE,      //SC_COMM_NEWNTCCURVE
      SC_COMM_FW_VERSION,        //SC_COMM_FW_VERSION
    };

    #region variables
    /// <summary>
    /// Created by createPort inside connect and null until then, so serial methods called before
    /// connect fail on it.
    /// </summary>
    SerialPort port;
    public string comPort { get; set; }
    /// <summary>
    /// Holds the last serial reply, or the message of an exception that a method caught instead of
    /// throwing.
    /// </summary>
    public string responseString { get; set; }    
    public bool commConnected { get; set; }
    /// <summary>
    /// Opened by connectV2 from devices[USBIndex]. Every USB branch reads Interfaces[0] from it, so
    /// connectV2 must have succeeded first.
    /// </summary>
    public USBDevice usb_controller = null;
    /// <summary>
    /// Filled only by the serial branch of getSettings, which also returns it.
    /// </summary>
    public byte[] responseBytes;
    /// <summary>
    /// Stays -1 until FindUSBControllerDevice runs, then becomes 2 for a USB controller and 1
    /// otherwise.
    /// </summary>
    public int version { get; set; }
    /// <summary>
    /// Position in devices of the matching controller, or -1. It is kept across searches so that a
    /// later search can detect that the position changed.
    /// </summary>
    private int USBIndex = -1;
    /// <summary>
    /// Shared output of the USB decoding methods; each method fills only its own fields.
    /// </summary>
    public ControllerData cd;
    /// <summary>
    /// Result of the last search. connectV2 indexes it with USBIndex, so both must come from the
    /// same search.
    /// </summary>
    private USBDeviceInfo[] devices;
    #endregion variables

    #region events
    // Declare the delegate (if using non-generic pattern).
    public event EventHandler ConnectSuccess;
      
    // Wrap the event in a protected virtual method
    // to enable derived classes to raise the event.
    protected virtual void OnConnectSuccess(EventArgs e)
    {
      // Raise the event, if anything has subscribed, by using the ?.Invoke form.
      if (commConnected)
        ConnectSuccess?.Invoke(this, e);
    }

    // Declare the delegate (if using non-generic pattern).
    public event EventHandler Disconnect;

    // Wrap the event in a protected virtual method
    // to enable derived classes to raise the event.
    protected virtual void OnDisconnect(EventArgs e)
    {
      // Raise the event, if anything has subscribed, by using the ?.Invoke form.
      if (!commConnected)
        Disconnect?.Invoke(this, e);
    }
    #endregion events
    #region constructors
    /// <summary>
    /// Leaves version at -1, so until a search runs, every version check falls to the serial
    /// branch.
    /// </summary>
    public commHandler()
    {
      commConnected = false;
      cd = new ControllerData();
      version = -1;
      USBIndex = -1;
    }
    /// <summary>
    /// Only stores the port name for connect; nothing is opened here.
    /// </summary>
    public commHandler(string portName) : this() { comPort = portName; }
    #endregion constructors
    #region public methods
    /// <summary>
    /// Searches the devices registered under the fixed interface GUID for the first one with the
    /// matching VID and PID, and returns true with version set to 2 when one is found. If an
    /// earlier search found the device at a different position, or the device is now missing, it
    /// clears USBIndex and returns false without changing version. For example, a first search
    /// finding the device at 2 and a second finding it at 0 returns false, and a third finding it
    /// at 0 returns true.
    /// </summary>
    public bool FindUSBControllerDevice()
    {
      int index = -1;
      /* 0x04d8 = VID */
      /* 0x0053 = PID */

      devices = USBDevice.GetDevices("{58D07210-27C1-11DD-BD0B-0800200C9A66}");
      for (int i = 0; i < devices.Length; i++)
      {
        if (devices[i].PID == 0x0053 && devices[i].VID == 0x04d8)
        {
           index = i;
           break;
        }
      }

      if (USBIndex != -1)
      {
        if (index != USBIndex)
        {
          USBIndex = -1;
          return false;
        }
      }
      USBIndex = index;
      if (USBIndex != -1)
      {
        version = 2;
        return true;
      }
      else version = 1;

      return false;
    }

    public bool connectV2()
    {
      byte[] buffer = new byte[64];
      try
      {
        // Disposing the earlier handle first lets connectV2 be called again to reconnect.
        if (usb_controller != null) usb_controller.Dispose();
        // When the last search found nothing, USBIndex is -1 and the resulting index error is
        // rethrown below as a plain Exception carrying the same message.
        usb_controller = new USBDevice(devices[USBIndex]);
        PrintInfo(usb_controller);
        foreach (USBInterface item in usb_controller.Interfaces)
          Console.WriteLine(item.Number.ToString());
        // Every USB exchange in this class uses the first interface's OutPipe and InPipe.
        USBInterface iface = usb_controller.Interfaces[0];
        byte[] outbuf = new byte[2] { (byte)USBCMD.SC_COMM_OPEN, 0 };
        try
        {
          // Wait returns false on timeout, which becomes a TimeoutException for the caller. A
          // failure inside the task arrives as an AggregateException, and its inner exception is
          // rethrown so that a USBException reaches the outer catch.
          if (!Task.Run(delegate
          {
            iface.OutPipe.Write(outbuf);
            iface.InPipe.Read(buffer);
          }).Wait(1000))
            throw new TimeoutException("Timeout conneting to Analogue Controller");
        }
        catch (AggregateException ex_agg) { throw ex_agg.InnerException; }
      }
      catch (USBException)
      {
        throw (new Exception("An unknown error occurred connecting to the Analogue Controller"));
      }
      catch (IndexOutOfRangeException ex_idx)
      {
        throw (new Exception(ex_idx.Message));
      }
      // Only SC_COMM_OK counts as connected.
      if (buffer[0] == (byte)USBCMD.SC_COMM_OK)
        return true;
      return false;
    }

    /// <summary>
    /// Creates the port, opens it, sends SC_COMM_OPEN as text and reads one line within the 2000 ms
    /// read timeout. The catch-and-rethrow blocks only pass exceptions on, except that the exchange
    /// block first closes the port.
    /// </summary>
    public void connect()
    {
      Console.WriteLine(comPort);
      try
      { createPort(comPort); }
      catch (Exception)
      { throw; }
      Console.WriteLine("Trying to open port...");
      try
      { port.Open(); }
      catch (Exception)
      { throw; }
      Console.WriteLine("Initialising Device...");
      try
      {
        // Commands are written without a line terminator, while replies are read up to
        // SerialPort's NewLine, which is \n by default.
        port.Write("SC_COMM_OPEN");
        responseString = port.ReadLine();
      }
      catch (Exception)
      { port.Close(); throw; }
      Console.WriteLine("Response: " + responseString);
      // The reply only has to contain SC_COMM_OK, since it may carry leading NULs or other text.
      // ConnectSuccess is raised only after commConnected is set; a failed exchange closes the
      // port.
      if (!responseString.Contains("SC_COMM_OK"))
      {
        port.Close();
        throw (new InvalidDataException("Incorrect Device Response. Try Reconnecting"));
      }
      else commConnected = true;

      OnConnectSuccess(EventArgs.Empty);
    }

    /// <summary>
    /// Leaves commConnected unchanged and raises no Disconnect event, so callers tracking the state
    /// must update it themselves.
    /// </summary>
    public void disconnect()
    {
      try
      {
        // Only version 2 disposes the USB handle; any other version, -1 before a search included,
        // closes the serial port. A missing handle ends up as a message in responseString.
        if (version != 2)
        {
          if (port != null)
          {
            if (port.IsOpen)
              port.Close();
          }
        }
        else
        {
          usb_controller.Dispose();
        }
      }
      catch (IOException ex) { responseString = ex.Message; }
      catch (NullReferenceException ex) { responseString = ex.Message; }
    }

    /// <summary>
    /// Uses 115200 baud, 8 data bits, no parity and one stop bit. The 2000 ms timeouts bound every
    /// later Write and ReadLine, including the settings handshake.
    /// </summary>
    private void createPort(string comPort)
    {
      port = new SerialPort(comPort, 115200, Parity.None, 8, StopBits.One);
      port.ReadTimeout = 2000;
      port.WriteTimeout = 2000;
    }

    /// <summary>
    /// Console diagnostics only: prints each interface with its pipe addresses and does not touch
    /// the connection.
    /// </summary>
    static void PrintInfo(USBDevice device)
    {
      foreach (USBInterface iface in device.Interfaces)
      {
        Console.WriteLine($"Interface - id:{iface.Number}, protocol:{iface.Protocol}, class:{iface.ClassValue}, subclass:{iface.SubClass}");

        foreach (USBPipe pipe in iface.Pipes)
        {
          Console.WriteLine($"  Pipe - address:{pipe.Address}");
        }
      }
    }
    #endregion public methods
    #region work funcs
    /// <summary>
    /// Serial only: for version 2 it returns an empty string without sending anything. A write
    /// IOException is stored and the read is still attempted; a read timeout's message becomes the
    /// returned text.
    /// </summary>
    public string getCal()
    {
      if ( version < 2 )
      {
        try 
        {           
          port.Write("SC_COMM_CAL");
        } 
        catch ( IOException ex ) { responseString = ex.Message; }
        try
        {
          responseString = port.ReadLine();
        }
        catch ( TimeoutException ex ) { responseString = ex.Message; }
        
        // The one-element char array holds '\0', so TrimStart strips leading NUL characters from
        // the reply.
        return( responseString.TrimStart( new Char[1] ) );
      }
      return( "" );
    }
    
    /// <summary>
    /// Sends SC_COMM_DIAG, allows 400 ms for the reply, and decodes it into cd at fixed offsets in
    /// host byte order (little-endian on x86/x64). A timeout reaches the caller as
    /// TimeoutException, and a failed task arrives as SystemException.
    /// </summary>
    public void getV2Diags()
    {
      if ( cd.GetType() == null ) { throw ( new SystemException( "No controller defined" ) ); }
      USBInterface iface = usb_controller.Interfaces[ 0 ];
      byte[] outbuf = new byte[2] { (byte)USBCMD.SC_COMM_DIAG, 0 };
      byte[] buffer = new byte[64];
      try
      {
        if ( !Task.Run( delegate
        {
          iface.OutPipe.Write( outbuf );
          iface.InPipe.Read( buffer );
        } ).Wait( 400 ) )
          throw new TimeoutException( "Timeout reading diagnostics from Analogue Controller" );
        // For example, reply bytes 0-3 of 10 27 00 00 give ntc_resistance 0x2710 = 10000.
        cd.ntc_resistance = BitConverter.ToUInt32( buffer, 0 );
        cd.ptc_temperature = BitConverter.ToInt16( buffer, 4 );
        // Bytes 25-26 are read here out of offset order; bytes 6-7 hold the module ambient, read
        // further down.
        cd.display_ambient = BitConverter.ToInt16( buffer, 25 );
        cd.rsval = buffer[ 15 ];
        cd.gain = buffer[ 16 ];
        cd.alarm_threshold = BitConverter.ToUInt32( buffer, 17 );
        cd.pre_threshold = BitConverter.ToUInt32( buffer, 21 );
        cd.ntc_advalue = BitConverter.ToUInt16( buffer, 11 );
        cd.ptc_advalue = BitConverter.ToUInt16( buffer, 13 );
        cd.module_ambient = BitConverter.ToInt16( buffer, 6 );
        cd.latchByte = buffer[ 27 ];
        cd.rate_trigger = buffer[ 28 ];
        cd.high_rate_trigger = buffer[ 29 ];
        cd.fast_rate_trigger = buffer[ 30 ];
      }
      catch ( AggregateException e ) { throw ( new SystemException( $"An error occurred getting diagnostics: {e.Message}" ) ); }
      catch ( USBException e ) { throw ( new SystemException( e.Message ) ); }
    }

    /// <summary>
    /// Serial only, with no version check, and no exception escapes. IO and invalid-operation
    /// failures are only stored in responseString. Any other failure, including a null port or a
    /// read TimeoutException (which is not an IOException), also marks the connection lost and
    /// raises Disconnect.
    /// </summary>
    public string getDiags()
    {   
      try
      {
        port.Write("SC_COMM_DIAG");
        responseString = port.ReadLine();
      }
      catch (IOException ex) { responseString = ex.Message; }
      catch (InvalidOperationException ex) { responseString = ex.Message; }
      catch (NullReferenceException ex) 
      { 
        responseString = ex.Message;
        commConnected = false;
        OnDisconnect(EventArgs.Empty);
      }
      catch (Exception ex) 
      {
        responseString = ex.Message;
        commConnected = false;
        OnDisconnect(EventArgs.Empty);
      }
      return (responseString.TrimStart(new Char[1]));
    }

    /// <summary>
    /// USB: sends SC_COMM_UNLATCH. Only USBException is caught here, so a timeout reaches the
    /// caller as TimeoutException and a failure inside the task as AggregateException. Serial:
    /// write errors are stored in responseString and the result is still true.
    /// </summary>
    public bool rstRelays()
    {
      if( version == 2 )
      {
        USBInterface iface = usb_controller.Interfaces[ 0 ];
        byte[] outbuf = new byte[2] { (byte)USBCMD.SC_COMM_UNLATCH, 0 };
        byte[] buffer = new byte[64];
        try
        {
          if ( !Task.Run( delegate
          {
            iface.OutPipe.Write( outbuf );
            iface.InPipe.Read( buffer );
          } ).Wait( 1000 ) )
            throw new TimeoutException( "Timeout resetting relays from Analogue Controller" );
          // Success needs SC_COMM_OK. The serial path sends the command without reading any
          // reply.
          if ( buffer[ 0 ] != (byte)USBCMD.SC_COMM_OK )
            return false;
        }
        catch ( USBException e ) { throw ( new SystemException( e.Message ) ); }
      }
      else
      {
        try { port.Write("SC_COMM_UNLATCH"); }
        catch (TimeoutException ex) { responseString = ex.Message; }
        catch (IOException ex) { responseString = ex.Message; }
      }
      return ( true );  
    }

    /// <summary>
    /// Serial branch: writes SC_COMM_ERASE, reads one line, and returns true only if that line
    /// equals SC_ERASED once leading NULs are stripped. An error message left in responseString
    /// simply fails the comparison.
    /// </summary>
    public bool eraseSettings()
    {
      bool result = false;
      if( version == 2 )
      {
        USBInterface iface = usb_controller.Interfaces[ 0 ];
        byte[] outbuf = new byte[2] { (byte)USBCMD.SC_COMM_ERASE, 0 };
        byte[] buffer = new byte[64];
        try
        {
          if ( !Task.Run( delegate
          {
            iface.OutPipe.Write( outbuf );
            iface.InPipe.Read( buffer );
          } ).Wait( 1000 ) )
            throw new TimeoutException( "Timeout erasing relays from Analogue Controller" );
        }
        catch ( USBException e ) { Console.WriteLine( e.Message ); }
        // Success needs SC_ERASED. A USB error is only logged, so it leaves result false.
        if ( buffer[ 0 ] == (byte)USBCMD.SC_ERASED )
          result = true;
      }
      else
      {
        try { port.Write("SC_COMM_ERASE"); }
        catch (TimeoutException ex) { responseString = ex.Message; }
        catch (IOException ex) { responseString = ex.Message; }
        try
        {
          responseString = port.ReadLine();
        }
        catch (TimeoutException ex) { responseString = ex.Message; }
        if (responseString.TrimStart(new Char[1]) == "SC_ERASED")
          result = true;
      }
      return result;
    }

    /// <summary>
    /// Serial only. No reply is read, and write failures are stored in responseString.
    /// </summary>
    public void sendLow(byte[] data)
    {
      byte[] frame = new byte[64];
      // Frame is the 14-byte command text followed by the first 5 bytes of data, 19 bytes in total.
      // data must hold at least 5 bytes.
      Buffer.BlockCopy(Encoding.ASCII.GetBytes("SC_COMM_JOHNDO"), 0, frame, 0, 14);
      Buffer.BlockCopy(data, 0, frame, 14, 5);
      try { port.Write(frame, 0, 19); }
      catch (TimeoutException ex) { responseString = ex.Message; }
      catch (IOException ex) { responseString = ex.Message; }
    }

    /// <summary>
    /// USB: returns the raw 64-byte SC_COMM_GET reply as it is, without checking its first byte.
    /// </summary>
    public byte[] getSettings()
    {
      if( version == 2 )
      {
        USBInterface iface = usb_controller.Interfaces[ 0 ];
        byte[] outbuf = new byte[2] { (byte)USBCMD.SC_COMM_GET, 0 };
        byte[] buffer = new byte[64];
        try
        {
          if ( !Task.Run( delegate
          {
            iface.OutPipe.Write( outbuf );
            iface.InPipe.Read( buffer );
          } ).Wait( 1000 ) )
            throw new TimeoutException( "Timeout getting settings from Analogue Controller" );
        }
        catch ( USBException e ) { Console.WriteLine( e.Message ); }
        return buffer;
      }
      else
      {
        // Serial: clears stale input, sends SC_COMM_GET, and sleeps 500 ms so the reply can arrive
        // before one read of up to 20 bytes. Read may return fewer bytes, which leaves the rest of
        // the new array zero.
        responseBytes = new byte[20];
        port.DiscardInBuffer();
        port.Write("SC_COMM_GET");
        Thread.Sleep(500);
        try
        {
          port.Read(responseBytes, 0, 20);
        }
        catch (TimeoutException)
        {
          throw(new IOException("Timeout waiting for response"));
        }
        // Clearing again afterwards keeps leftover bytes from prefixing the next reply.
        port.DiscardInBuffer();
        return responseBytes;
      }
    }

    /// <summary>
    /// USB only: sends SC_COMM_CGT and decodes the reply into cd. On serial it sends nothing and
    /// returns false; on USB it returns true once decoding has run.
    /// </summary>
    public bool getConfig()
    {
      bool result = false;
      if( version == 2 )
      {
        USBInterface iface = usb_controller.Interfaces[ 0 ];
        byte[] outbuf = new byte[2] { (byte)USBCMD.SC_COMM_CGT, 0 };
        byte[] buffer = new byte[64];
        try
        {
          if ( !Task.Run( delegate
          {
            iface.OutPipe.Write( outbuf );
            iface.InPipe.Read( buffer );
          } ).Wait( 1000 ) )
            throw new TimeoutException( "Timeout getting current config from Analogue Controller" );
        }
        catch ( USBException e ) { Console.WriteLine( e.Message ); }
        cd.sq_wave_pos_dac = BitConverter.ToUInt16( buffer, 0 );
        cd.sq_wave_neg_dac = BitConverter.ToUInt16( buffer, 2 );
        cd.fault_dac = BitConverter.ToUInt16( buffer, 4 );
        cd.classATemp = buffer[ 6 ];
        cd.classBTemp = buffer[ 7 ];
        // Raw 16-bit values are divided by 1000, so bytes E8 03 (0x03E8 = 1000) give 1.0.
        cd.ptc0 = (double) BitConverter.ToUInt16 ( buffer, 8 ) / 1000;
        cd.ptc80 = (double) BitConverter.ToUInt16( buffer, 10 ) / 1000;
        cd.ptc0start = (double) BitConverter.ToUInt16( buffer, 12 ) / 1000;
        cd.ptc80start = (double) BitConverter.ToUInt16( buffer, 14 ) / 1000;
        // Divided by 10, so a byte of 25 gives 2.5.
        cd.ntc_multiplier = (double) buffer[ 16 ] / 10;
        // Bytes 17 and 18 are two's-complement signed: 200 becomes 200 - 256 = -56, while 100
        // stays 100.
        if ( buffer[ 17 ] > 127 ) cd.offsetval2 = (Int16) ( buffer[ 17 ] - 256 );
        else cd.offsetval2 = buffer[ 17 ];
        if ( buffer[ 18 ] > 127 ) cd.offsetval1 = (Int16) ( buffer[ 18 ] - 256 );
        else cd.offsetval1 = buffer[ 18 ];

        // Three 16-bit values at offsets 19, 21 and 23, so cd.alarm_vals must already hold at
        // least three elements.
        cd.alarm_vals[ 0 ] = BitConverter.ToUInt16( buffer, 19 );
        cd.alarm_vals[ 1 ] = BitConverter.ToUInt16( buffer, 21 );
        cd.alarm_vals[ 2 ] = BitConverter.ToUInt16( buffer, 23 );
        // The unchecked cast reinterprets the byte as signed, matching the manual conversion
        // above: 0xFF gives -1.
        cd.dacOffset = (sbyte) buffer[ 25 ];
        result = true;

      }
      return result;
    }
    /// <summary>
    /// USB only; it does nothing on serial. It reads the address from byte 3, the baud as 16 bits
    /// from bytes 4-5 and the parity from byte 6.
    /// </summary>
    public void getModbusSettings()
    {
      if ( version == 2 )
      {
        USBInterface iface = usb_controller.Interfaces[ 0 ];
        byte[] outbuf = new byte[2] { (byte)USBCMD.SC_COMM_GETMODBUS, 0 };
        byte[] buffer = new byte[64];
        try
        {
          if ( !Task.Run( delegate
          {
            iface.OutPipe.Write( outbuf );
            iface.InPipe.Read( buffer );
          } ).Wait( 1000 ) )
            throw new TimeoutException( "Timeout getting Modbus params from Analogue Controller" );
        }
        catch ( USBException e ) { Console.WriteLine( e.Message ); }
        cd.modbus_address = buffer[ 3 ];
        cd.modbus_baud = BitConverter.ToUInt16( buffer, 4 );
        cd.modbus_parity = buffer[ 6 ];
        // Only bit 0x40 of byte 12 matters: 0x41 gives 1 and 0x01 gives 0.
        cd.modbus_type = ( buffer[ 12 ] & 0x40 ) == 0x40 ? 1 : 0 ;
      }
    }

    /// <summary>
    /// Sends SC_COMM_GETTIME and decodes four 15-byte records at offsets 0, 15, 30 and 45 into
    /// cd.Al[0] to cd.Al[3]. It returns true in every case, including serial, where nothing is
    /// read.
    /// </summary>
    public bool getAlarmLog()
    {
      if ( version == 2 )
      {
        USBInterface iface = usb_controller.Interfaces[ 0 ];
        byte[] outbuf = new byte[2] { (byte)USBCMD.SC_COMM_GETTIME, 0 };
        byte[] buffer = new byte[64];
        byte[] val = { 0, 0, 0, 0 };
        try
        {
          if ( !Task.Run( delegate
          {
            iface.OutPipe.Write( outbuf );
            iface.InPipe.Read( buffer );
          } ).Wait( 750 ) )
            throw new TimeoutException( "Timeout getting alarm log from Analogue Controller" );
        }
        catch ( USBException e ) { Console.WriteLine( e.Message ); }

        // Each record holds second, minute, hour, day, month and year-minus-2000 bytes, then a
        // 3-byte threshold, a 3-byte lowest alarm, a 2-byte PTC temperature and a rate byte.
        int index = 0;
        for ( int i = 0; i < 60; i += 15 )
        {
          // Zero year, month and day bytes are replaced (year and month with 1, day with 18) so
          // that an empty record still builds a DateTime. A nonzero out-of-range value such as
          // month 13 still throws ArgumentOutOfRangeException.
          if ( buffer[ i + 5 ] == 0 ) buffer[ i + 5 ] = 1; 
          if ( buffer[ i + 4 ] == 0 ) buffer[ i + 4 ] = 1; 
          if ( buffer[ i + 3 ] == 0 ) buffer[ i + 3 ] = 18;
          cd.Al[ index ].timestamp = new DateTime( buffer[ i + 5 ] + 2000, buffer[ i + 4 ], buffer[ i + 3 ], buffer[ i + 2 ], buffer[ i + 1 ], buffer[ i ] );
          // A 3-byte little-endian value is widened by zeroing val[3]. For example, 10 27 00 gives
          // 10000, which is divided by 10 to give 1000.0.
          Buffer.BlockCopy( buffer, ( i + 6 ), val, 0, 3 );
          val[ 3 ] = 0;
          cd.Al[ index ].alarm_threshold = (double)BitConverter.ToUInt32( val, 0 ) / 10;
          Buffer.BlockCopy( buffer, ( i + 9 ), val, 0, 3 );
          val[ 3 ] = 0;
          cd.Al[ index ].lowest_alarm = (double)BitConverter.ToInt32( val, 0 ) / 10;
          // The two bytes are read as signed 16 bits, so F6 FF gives -10, which becomes -1.0.
          Buffer.BlockCopy( buffer, ( i + 12 ), val, 0, 2 );
          val[ 2 ] = val[ 3 ] = 0;
          cd.Al[index].ptc_temp = (double)BitConverter.ToInt16(val, 0) / 10;
          cd.Al[index].rate_alarm = buffer[i + 14];
          index++;
        }
      }
      return true;
    }

    /// <summary>
    /// USB: a timeout reaches the caller as TimeoutException, and failures inside the task become
    /// SystemException.
    /// </summary>
    public bool updateTime(byte[] buf)
    {
      bool result = true;
      byte[] buffer = new byte[64];
      byte[] outbuf = new byte[64];
      if ( version == 2 )
      {
        USBInterface iface = usb_controller.Interfaces[ 0 ];
        outbuf[ 0 ] = (byte)USBCMD.SC_COMM_SETTIME;
        // The first 6 bytes of buf follow SC_COMM_SETTIME. On serial no command is sent, the buffer
        // stays zero and the result is false.
        Buffer.BlockCopy( buf, 0, outbuf, 1, 6 );
        try
        {
          if ( !Task.Run( delegate
          {
            iface.OutPipe.Write( outbuf );
            iface.InPipe.Read( buffer );
          } ).Wait( 1000 ) )
            throw new TimeoutException( "Timeout updating time from Analogue Controller" );
        }
        catch ( AggregateException ) { throw ( new SystemException( "An unknown error occurred updating time" ) ); }
        catch ( USBException ) { throw ( new IOException( "Analogue controller unable to update time" ) ); }
      }
      if ( buffer[ 0 ] != (byte)USBCMD.SC_COMM_CFGOK ) result = false;
      return result;
    }

    /// <summary>
    /// Packs the table after SC_COMM_RATEGET from the last row to the first, each row contributing
    /// rateTable[0].Length bytes; rows {1,2} and {3,4} send 3 4 1 2. Every row must be at least as
    /// long as row 0, and the total must fit in 63 bytes. On serial nothing is sent and the result
    /// is false.
    /// </summary>
    public bool sendRateTable( byte[][] rateTable )
    {
      bool result = false;
      if ( version == 2 )
      {
        USBInterface iface = usb_controller.Interfaces[ 0 ];
        byte[] buffer = new byte[64];
        byte[] outbuf = new byte[64];
        outbuf[ 0 ] = (byte)USBCMD.SC_COMM_RATEGET;
        int z = 1;
        for ( int row = rateTable.Length - 1; row >= 0; row-- )
          for ( int i = 0; i < rateTable[ 0 ].Length; i++ )
            outbuf[ z++ ] = rateTable[ row ][ i ];
        try
        {
          if ( !Task.Run( delegate
          {
            iface.OutPipe.Write( outbuf );
            iface.InPipe.Read( buffer );
          } ).Wait( 1000 ) )
            throw new TimeoutException( "Timeout sending rate table from Analogue Controller" );
        }
        catch ( AggregateException ) { throw ( new SystemException( "An unknown error occurred sending rate table" ) ); }
        catch ( USBException ) { throw ( new IOException( "Unable to read from Analogue controller " ) ); }
        if ( buffer[ 0 ] == (byte)USBCMD.SC_COMM_CFGOK ) result = true;
      }
      return result;
    }

    /// <summary>
    /// Decodes single-byte pairs, not 16-bit values: bytes 1-22 into 11 ratecheck entries, 23-44
    /// into 11 high_ratecheck entries and 45-60 into 8 fast_ratecheck entries, so the arrays in cd
    /// need at least those lengths.
    /// </summary>
    public bool getRateCheck()
    {
      bool result = true;
      byte[] buffer = new byte[64];
      byte[] outbuf = new byte[64];
      if ( version == 2 )
      {
        USBInterface iface = usb_controller.Interfaces[ 0 ];
        outbuf[ 0 ] = (byte)USBCMD.SC_COMM_RATECHECK;
        outbuf[ 1 ] = 0;
        try
        {
          if ( !Task.Run( delegate
          {
            iface.OutPipe.Write( outbuf );
            iface.InPipe.Read( buffer );
          } ).Wait( 1000 ) )
            throw new TimeoutException( "Timeout reading rate check from Analogue Controller" );
        }
        catch ( AggregateException ) { throw ( new SystemException( "An unknown error occurred reading rate check" ) ); }
        catch ( USBException ) { throw ( new IOException( "Unable to read from Analogue controller " ) ); }
      }
      // On serial no command is sent, so these loops overwrite cd's tables with zeros and the
      // check below returns false.
      int index = 0;
      for ( int z = 1; z < 23; z += 2 )
      {
        cd.ratecheck[ index ] = new ushort[ 2 ];
        cd.ratecheck[ index ][ 0 ] = buffer[ z ];
        cd.ratecheck[ index++ ][ 1 ] = buffer[ z + 1 ];
      }
      index = 0;
      for ( int z = 23; z < 45; z += 2 )
      {
        cd.high_ratecheck[ index ] = new ushort[ 2 ];
        cd.high_ratecheck[ index ][ 0 ] = buffer[ z ];
        cd.high_ratecheck[ index ][ 1 ] = buffer[ z + 1 ];
        index++;
      }
      index = 0;
      for ( int z = 45; z < 61; z += 2 )
      {
        cd.fast_ratecheck[ index ] = new ushort[ 2 ];
        cd.fast_ratecheck[ index ][ 0 ] = buffer[ z ];
        cd.fast_ratecheck[ index ][ 1 ] = buffer[ z + 1 ];
        index++;
      }
      if ( buffer[ 0 ] != (byte)USBCMD.SC_COMM_CFGOK ) result = false;
      return result;
    }

    /// <summary>
    /// Requests pages 4, 3, 2 and 1 within a single 1000 ms wait and concatenates three full
    /// replies plus the first 9 bytes of the last, 201 bytes in all. success is set inside the
    /// task, so decoding runs only after all four reads.
    /// </summary>
    public bool get10Min()
    {
      bool success = false;
      if ( version == 2 )
      {
        USBInterface iface = usb_controller.Interfaces[ 0 ];
        byte[] buffer = new byte[64];
        byte[] outbuf = new byte[64];
        byte[] master_buffer = new byte[256];
        outbuf[ 0 ] = (byte)USBCMD.SC_COMM_GET10MIN;
        try
        {
          if ( !Task.Run( delegate
          {
            // The four writes share outbuf, so each page number must be set before its write.
            outbuf[ 1 ] = 4;
            iface.OutPipe.Write( outbuf );
            iface.InPipe.Read( buffer );
            Buffer.BlockCopy( buffer, 0, master_buffer, 0, 64 );
            outbuf[ 1 ] = 3;
            iface.OutPipe.Write( outbuf );
            iface.InPipe.Read( buffer );
            Buffer.BlockCopy( buffer, 0, master_buffer, 64, 64 );
            outbuf[ 1 ] = 2;
            iface.OutPipe.Write( outbuf );
            iface.InPipe.Read( buffer );
            Buffer.BlockCopy( buffer, 0, master_buffer, 128, 64 );
            outbuf[ 1 ] = 1;
            iface.OutPipe.Write( outbuf );
            iface.InPipe.Read( buffer );
            Buffer.BlockCopy( buffer, 0, master_buffer, 192, 9 );
            success = true;
          } ).Wait( 1000 ) )
            throw new TimeoutException( "Timeout sending command from Analogue Controller" );
        }
        catch ( AggregateException ) { throw ( new SystemException( "An unknown error occurred sending a command" ) ); }
        catch ( USBException ) { throw ( new IOException( "Analogue controller unable to accept command" ) ); }
        if ( success )
        {
          int z = 0;
          for ( int i = 0; i < 201; i += 3 )
          {
            // 67 three-byte little-endian values; for example 10 27 00 gives 10 + 39*256 = 10000.
            cd.ntc10minvals[ z++ ] = (uint)( master_buffer[ i ] + master_buffer[ i + 1 ] * 256 + master_buffer[ i + 2 ] * 65536 );
          }
        }
      }
      return success;
    }

    public bool getFWVer()
    {
      // Starts true, so the serial path reports success without any exchange.
      bool result = true;
      if ( version == 2 )
      {
        USBInterface iface = usb_controller.Interfaces[ 0 ];
        byte[] outbuf = new byte[64];
        outbuf[ 0 ] = (byte)USBCMD.SC_COMM_FW_VERSION;
        outbuf[ 1 ] = 0;
        byte[] buffer = new byte[64];
        try
        {
          if ( !Task.Run( delegate
          {
            iface.OutPipe.Write( outbuf );
            iface.InPipe.Read( buffer );
          } ).Wait( 500 ) )
            throw new TimeoutException( "Timeout reading fw version from Analogue Controller" );
        }
        catch ( AggregateException ) { throw ( new SystemException( "An unknown error occurred reading fw version" ) ); }
        catch ( USBException ) { throw ( new IOException( "Unable to read from Analogue controller " ) ); }
        // The controller echoes SC_COMM_FW_VERSION, followed by 7 ASCII version characters.
        if ( buffer[ 0 ] != (byte)USBCMD.SC_COMM_FW_VERSION ) result = false;
        else cd.fw_ver = Encoding.ASCII.GetString( buffer, 1, 7 );
      }
      return result;
    }

    /// <summary>
    /// Reads 25 pages, numbered 0-24 in outbuf[1], each into byte j*64 of a 1600-byte buffer,
    /// allowing 5000 ms for all of them. It then decodes 800 little-endian 16-bit values into
    /// cd.ntccurve, which must hold at least 800; page 1 lands at bytes 64-127 and becomes values
    /// 32-63.
    /// </summary>
    public bool getNTCCurve()
    {
      bool success = false;
      if ( version == 2 )
      {
        USBInterface iface = usb_controller.Interfaces[ 0 ];
        byte[] buffer = new byte[64];
        byte[] outbuf = new byte[64];
        byte[] master_buffer = new byte[1600];
        outbuf[ 0 ] = (byte)USBCMD.SC_COMM_NTCCURVE;
        try
        {
          if ( !Task.Run( delegate
          {
            for ( byte j = 0; j < 25; j++ )
            {
              outbuf[ 1 ] = j;
              iface.OutPipe.Write( outbuf );
              iface.InPipe.Read( buffer );
              Buffer.BlockCopy( buffer, 0, master_buffer, j * 64, 64 );
            }
            success = true;
          } ).Wait( 5000 ) )
            throw new TimeoutException( "Timeout sending command from Analogue Controller" );
        }
        catch ( AggregateException ) { throw ( new SystemException( "An unknown error occurred sending a command" ) ); }
        catch ( USBException ) { throw ( new IOException( "Analogue controller unable to accept command" ) ); }
        if ( success )
        {
          int z = 0;
          for ( int i = 0; i < 1600; i += 2 )
          {
            cd.ntccurve[ z++ ] = (ushort)( master_buffer[ i ] + master_buffer[ i + 1 ] * 256 );
          }
        }
      }
      return success;
    }
    
    /// <summary>
    /// Sends SC_COMM_NTCCURVE with page numbers 0 to 24 and reads one reply to each, all within
    /// 5000 ms. It returns true once all 25 exchanges finish, and false on serial.
    /// </summary>
    public bool sendNTCCurve()
    {
      bool success = false;
      if ( version == 2 )
      {
        USBInterface iface = usb_controller.Interfaces[ 0 ];
        byte[] buffer = new byte[64];
        byte[] outbuf = new byte[64];
        byte[] master_buffer = new byte[1600];
        outbuf[ 0 ] = (byte)USBCMD.SC_COMM_NTCCURVE;
        try
        {
          if ( !Task.Run( delegate
          {
            for ( byte j = 0; j < 25; j++ )
            {
              outbuf[ 1 ] = j;
              iface.OutPipe.Write( outbuf );
              iface.InPipe.Read( buffer );
              Buffer.BlockCopy( buffer, 0, master_buffer, 0, 64 );
            }
            success = true;
          } ).Wait( 5000 ) )
            throw new TimeoutException( "Timeout sending command from Analogue Controller" );
        }
        catch ( AggregateException ) { throw ( new SystemException( "An unknown error occurred sending a command" ) ); }
        catch ( USBException ) { throw ( new IOException( "Analogue controller unable to accept command" ) ); }
      }
      return success;
    }

    public bool sendCmdData( USBCMD cmd, byte[] cfgBuffer, int len )
    {
      bool result = true;
      byte[] buffer = new byte[64];
      byte[] outbuf = new byte[64];
      if ( version == 2 )
      {
        USBInterface iface = usb_controller.Interfaces[ 0 ];
        // The command byte is followed by len bytes from cfgBuffer. len must be at most 63 and no
        // more than cfgBuffer's length. Success needs SC_COMM_CFGOK.
        outbuf[ 0 ] = (byte)cmd;
        Buffer.BlockCopy( cfgBuffer, 0, outbuf, 1, len );
        try
        {
          if ( !Task.Run( delegate
          {
            iface.OutPipe.Write( outbuf );
            iface.InPipe.Read( buffer );
          } ).Wait( 1000 ) )
            throw new TimeoutException( "Timeout sending command from Analogue Controller" );
        }
        catch ( AggregateException ) { throw ( new SystemException( "An unknown error occurred sending a command" ) ); }
        catch ( USBException ) { throw ( new IOException( "Analogue controller unable to accept command" ) ); }
      }
      // On serial nothing is sent and buffer stays zero, so this check fails and the result is
      // false.
      if ( buffer[ 0 ] != (byte)USBCMD.SC_COMM_CFGOK ) result = false;
      return result;
    }
    #region legacysettings update
    /// <summary>
    /// USB builds a fixed 11-byte packet from named keys; each key read must exist in _settings, or
    /// the resulting KeyNotFoundException propagates unconverted. Serial instead sends every
    /// entry's value.
    /// </summary>
    public bool updateSettings(SortedDictionary<string, string> _settings)
    {
      bool result = true;
      byte[] val = new byte[4];

      if( version == 2 )
      {
        USBInterface iface = usb_controller.Interfaces[ 0 ];
        byte[] outbuf = new byte[64];
        outbuf[ 0 ] = (byte)USBCMD.SC_COMM_SETUP;
        outbuf[ 1 ] = 0;
        byte[] buffer = new byte[64];
        try
        {
          if ( !Task.Run( delegate
          {
            iface.OutPipe.Write( outbuf );
            iface.InPipe.Read( buffer );
          } ).Wait( 1000 ) )
            throw new TimeoutException( "Timeout updating settings from Analogue Controller" );
          // Two-step exchange: SC_COMM_SETUP must be answered with SC_COMM_READY before the
          // settings packet (SC_COMM_SDATA) is sent. The settings packet must be answered with
          // SC_SETUP_OK.
          if ( buffer[ 0 ] == (byte)USBCMD.SC_COMM_READY )
          {
            outbuf[ 0 ] = (byte)USBCMD.SC_COMM_SDATA;
            outbuf[ 1 ] = 0;
            // Flag bits are VDS 0x01, ALATCH 0x04, PENABLE 0x08, HAZARDOUS 0x20, MAX_AMB 0x40 and
            // RATE_CHECK 0x80. Only the exact string "Yes" sets a bit, so ALATCH and RATE_CHECK
            // both set to Yes give 0x84.
            if ( _settings[ "ALATCH" ] == "Yes" ) outbuf[ 1 ] |= 0x04;
            if ( _settings[ "PENABLE" ] == "Yes" ) outbuf[ 1 ] |= 0x08;
            if ( _settings[ "VDS" ] == "Yes" ) outbuf[ 1 ] |= 0x01;
            if ( _settings[ "HAZARDOUS" ] == "Yes" ) outbuf[ 1 ] |= 0x20;
            if ( _settings[ "MAX_AMB" ] == "Yes" ) outbuf[ 1 ] |= 0x40;
            if ( _settings[ "RATE_CHECK" ] == "Yes" ) outbuf[ 1 ] |= 0x80;
            // Convert.ToByte throws OverflowException above 255 and FormatException on text that
            // is not a number.
            outbuf[ 2 ] = Convert.ToByte( _settings[ "PTC0INT" ] );
            outbuf[ 3 ] = Convert.ToByte( _settings[ "PTC80INT" ] );
            outbuf[ 4 ] = Convert.ToByte( _settings[ "NTCMULTLTR" ] );
            // Sent high byte first: BitConverter gives host order (low byte first on
            // little-endian), so the swap sends 1000 (0x03E8) as 03 E8.
            val = BitConverter.GetBytes( Convert.ToUInt16( _settings[ "CLENGTH" ] ) );
            outbuf[ 5 ] = val[ 1 ];
            outbuf[ 6 ] = val[ 0 ];
            // Parsing as UInt16 accepts up to 65535, but the narrowing to byte still throws
            // OverflowException above 255.
            outbuf[ 7 ] = Convert.ToByte( Convert.ToUInt16( _settings[ "ATEMP" ] ) );
            // PTEMP is read only when PENABLE is Yes, so the key may be absent otherwise.
            if ( _settings[ "PENABLE" ] == "Yes" )
              outbuf[ 8 ] = Convert.ToByte( Convert.ToUInt16(_settings[ "PTEMP" ]));
            else outbuf[ 8 ] = 0;
            val = BitConverter.GetBytes( Convert.ToUInt16( _settings[ "IS_RES" ] ) );
            outbuf[ 9 ] = val[ 1 ];
            outbuf[10 ] = val[ 0 ];
            // The second exchange reuses outbuf and buffer, so its reply overwrites the READY code
            // that was just checked.
            if ( !Task.Run( delegate
            {
              iface.OutPipe.Write( outbuf );
              iface.InPipe.Read( buffer );
            } ).Wait( 1000 ) )
              throw new TimeoutException( "Timeout updating settings from EN Analogue Controller" );
            if ( buffer[ 0 ] != (byte)USBCMD.SC_SETUP_OK )
            {
              result = false;
              throw new IOException("Failed to transmit all settings");
            }
          }
          else throw new IOException("ProReact EN Analogue controller unable to accept settings");
        }
        catch ( USBException ) { throw ( new IOException( "ProReact controller unable to accept settings" ) ); }
        catch ( IndexOutOfRangeException ) { throw ( new IOException( "ProReact controller unable to accept settings" ) ); }
        return result;
      }

      // Stale input is discarded so that ReadLine sees only the reply to SC_COMM_SETUP.
      port.DiscardInBuffer();
      port.Write("SC_COMM_SETUP");
      try
      {
        responseString = port.ReadLine();
      }
      catch (TimeoutException)
      {
        throw new IOException("Timeout exception");
      }
      responseString = responseString.TrimStart(new Char[1]);
      if (responseString != "SC_COMM_READY")
      {
        throw new IOException("ProReact controller unable to accept settings");
      }
      else
      {
        // A SortedDictionary enumerates in key order. Each value is NUL-terminated, with a null
        // value sent as No, and each must be answered by a line reading exactly NUL followed by
        // SC_ACK.
        foreach (KeyValuePair<string, string> entry in _settings)
        {
          port.Write((entry.Value ?? "No") + "\0");
          responseString = port.ReadLine();
          // The first other reply stops the loop with IOException and leaves later settings
          // unsent. A read timeout here is not converted.
          if (responseString != "\0SC_ACK")
          {
            result = false;
            throw new IOException("Failed to transmit all settings");
          }
        }
      }
      port.DiscardInBuffer();
      return result;
    }
    #endregion legacysettings update

    /// <summary>
    /// Static, so port names can be listed before any handler exists. It returns names only and
    /// does not check that a device answers.
    /// </summary>
    public static string[] getPortList()
    {
      return (SerialPort.GetPortNames());
    }
    #endregion work funcs
  }
}
