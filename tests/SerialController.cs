using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

// The controller on the far end of a pseudo-terminal whose slave stands for the serial port.
// Each chunk it receives is answered, after the pause a command takes to cross the line, with what
// answer returns for it (null: no answer).
sealed class SerialController : IDisposable
{
  [DllImport( "libc" )] static extern int grantpt( int fd );
  [DllImport( "libc" )] static extern int unlockpt( int fd );
  [DllImport( "libc" )] static extern IntPtr ptsname( int fd );

  readonly FileStream master = new FileStream( "/dev/ptmx", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1 );
  readonly Func<string, string> answer;
  readonly StringBuilder received = new StringBuilder();
  public readonly string PortName;
  public readonly ManualResetEventSlim HungUp = new ManualResetEventSlim();

  public SerialController( Func<string, string> answer )
  {
    this.answer = answer;
    int fd = (int) master.SafeFileHandle.DangerousGetHandle();
    grantpt( fd );
    unlockpt( fd );
    PortName = Marshal.PtrToStringAnsi( ptsname( fd ) );
    new Thread( Answer ) { IsBackground = true }.Start();
  }

  public string Received { get { lock ( received ) return received.ToString(); } }

  void Answer()
  {
    byte[] buffer = new byte[ 256 ];
    try
    {
      int n;
      while ( ( n = master.Read( buffer, 0, buffer.Length ) ) > 0 )
      {
        string command = Encoding.ASCII.GetString( buffer, 0, n );
        lock ( received ) received.Append( command );
        string reply = answer( command );
        if ( reply == null ) continue;
        Thread.Sleep( 100 );
        master.Write( Encoding.ASCII.GetBytes( reply ), 0, reply.Length );
      }
    }
    catch ( IOException ) { }
    HungUp.Set();
  }

  // The reader stops when the port hangs up; closing the master before that would let it read
  // the next test's pseudo-terminal, which reuses the file descriptor.
  public void Dispose() { HungUp.Wait( 2000 ); master.Dispose(); }
}
