// Stand-in for the WinUSBNet library (namespace MadWizard.WinUSBNet), with only the members that
// commHandler calls; on Windows the real package takes its place. The folder that the environment
// variable WINUSBNET_DEVICES names stands for what is plugged in; unset or empty, nothing is.
// Each device is a folder in it holding:
//   device.txt  its device interface GUID, VID and PID in hex, e.g. "{58D0...} 04D8 0053", first;
//   XX.hex      the reply to command byte XX, as hex bytes;
//   XX-YY.hex   the reply to command byte XX with second byte YY, taking precedence over XX.hex.
// Write appends each packet as a hex line to sent.log in the device folder and picks the reply;
// Read copies it into the buffer, the rest zero. With no reply file the device stays silent and
// Read does not return.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace MadWizard.WinUSBNet
{
  public class USBException : Exception { }

  public class USBDeviceInfo
  {
    public int VID { get; internal set; }
    public int PID { get; internal set; }
    internal string Folder;
  }

  public class USBDevice : IDisposable
  {
    public USBInterface[] Interfaces { get; private set; }

    public static USBDeviceInfo[] GetDevices( string guid )
    {
      string root = Environment.GetEnvironmentVariable( "WINUSBNET_DEVICES" );
      if ( string.IsNullOrEmpty( root ) || !Directory.Exists( root ) ) return new USBDeviceInfo[ 0 ];
      return Directory.GetDirectories( root ).OrderBy( d => d )
        .Where( d => File.Exists( Path.Combine( d, "device.txt" ) ) )
        .Select( d => new { Folder = d, Ids = File.ReadAllText( Path.Combine( d, "device.txt" ) ).Split( (char[]) null, StringSplitOptions.RemoveEmptyEntries ) } )
        .Where( d => string.Equals( d.Ids[ 0 ], guid, StringComparison.OrdinalIgnoreCase ) )
        .Select( d => new USBDeviceInfo { Folder = d.Folder, VID = Convert.ToInt32( d.Ids[ 1 ], 16 ), PID = Convert.ToInt32( d.Ids[ 2 ], 16 ) } )
        .ToArray();
    }

    public USBDevice( USBDeviceInfo info )
    {
      Interfaces = new[] { new USBInterface( info.Folder ) };
    }

    public void Dispose() { }
  }

  public class USBInterface
  {
    public int Number { get { return 0; } }
    public byte Protocol { get { return 0; } }
    public byte ClassValue { get { return 0xFF; } }
    public byte SubClass { get { return 0; } }
    public USBPipe[] Pipes { get; private set; }
    public USBPipe InPipe { get { return Pipes[ 1 ]; } }
    public USBPipe OutPipe { get { return Pipes[ 0 ]; } }

    internal byte[] reply;

    internal USBInterface( string folder )
    {
      Pipes = new[] { new USBPipe( this, folder, 0x01 ), new USBPipe( this, folder, 0x81 ) };
    }
  }

  public class USBPipe
  {
    public byte Address { get; private set; }
    readonly USBInterface iface;
    readonly string folder;

    internal USBPipe( USBInterface iface, string folder, byte address )
    {
      this.iface = iface;
      this.folder = folder;
      Address = address;
    }

    public void Write( byte[] buffer )
    {
      File.AppendAllText( Path.Combine( folder, "sent.log" ), BitConverter.ToString( buffer ).Replace( "-", " " ) + Environment.NewLine );
      string file = Path.Combine( folder, buffer[ 0 ].ToString( "X2" ) + ".hex" );
      if ( buffer.Length > 1 && File.Exists( Path.Combine( folder, $"{buffer[ 0 ]:X2}-{buffer[ 1 ]:X2}.hex" ) ) )
        file = Path.Combine( folder, $"{buffer[ 0 ]:X2}-{buffer[ 1 ]:X2}.hex" );
      iface.reply = File.Exists( file )
        ? File.ReadAllText( file ).Split( (char[]) null, StringSplitOptions.RemoveEmptyEntries ).Select( h => Convert.ToByte( h, 16 ) ).ToArray()
        : null;
    }

    public int Read( byte[] buffer )
    {
      if ( iface.reply == null ) Thread.Sleep( Timeout.Infinite );
      Array.Clear( buffer, 0, buffer.Length );
      int n = Math.Min( buffer.Length, iface.reply.Length );
      Array.Copy( iface.reply, buffer, n );
      return n;
    }
  }
}
