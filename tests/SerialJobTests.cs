/*
 * Exercises commHandler's serial path against a SerialController on a pseudo-terminal. Handler
 * clears WINUSBNET_DEVICES so the USB search fails and version is 1, then builds a handler for the
 * given port. Connect also starts the fake controller and runs connect(). Tests compare returned
 * values with the exact text the controller received, which accumulates across commands with no
 * separator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using USBSelectTester;
using Xunit;

// The serial path as a program reaches it: no USB device, then connect() on the named port.
public class SerialJobTests : IDisposable
{
  SerialController device;
  commHandler ch;
  /// <summary>
  /// Counts of ConnectSuccess and Disconnect events raised by the handler under test.
  /// </summary>
  int connects, disconnects;

  // Answers SC_COMM_OPEN with SC_COMM_OK and every other command as reply says.
  commHandler Connect( Func<string, string> reply )
  {
    // The open reply starts with a NUL and ends with a newline, the framing most replies here use.
    device = new SerialController( c => c == "SC_COMM_OPEN" ? "\0SC_COMM_OK\n" : reply( c ) );
    ch = Handler( device.PortName );
    ch.connect();
    return ch;
  }

  commHandler Handler( string port )
  {
    Environment.SetEnvironmentVariable( "WINUSBNET_DEVICES", null );
    commHandler h = new commHandler( port );
    h.ConnectSuccess += ( s, e ) => connects++;
    h.Disconnect += ( s, e ) => disconnects++;
    Assert.False( h.FindUSBControllerDevice() );
    Assert.Equal( 1, h.version );
    return h;
  }

  /// <summary>
  /// Disconnect first, because the controller's Dispose waits up to two seconds for the port to
  /// hang up.
  /// </summary>
  public void Dispose()
  {
    if ( ch != null ) ch.disconnect();
    if ( device != null ) device.Dispose();
  }

  [Fact]
  public void ConnectsOnSCCommOk()
  {
    Connect( c => null );
    Assert.True( ch.commConnected );
    Assert.Equal( 1, connects );
    Assert.Equal( "SC_COMM_OPEN", device.Received );
  }

  [Fact]
  public void ReadsCalibrationWithoutLeadingNuls()
  {
    // Both leading NULs and the newline are gone from the returned text.
    Connect( c => c == "SC_COMM_CAL" ? "\0\0CAL 1.385 2.000\n" : null );
    Assert.Equal( "CAL 1.385 2.000", ch.getCal() );
  }

  [Fact]
  public void ReadsDiagnostics()
  {
    Connect( c => c == "SC_COMM_DIAG" ? "\0NTC 10000 PTC 25\n" : null );
    Assert.Equal( "NTC 10000 PTC 25", ch.getDiags() );
  }

  [Fact]
  public void UnlatchesRelays()
  {
    Connect( c => null );
    Assert.True( ch.rstRelays() );
    // rstRelays succeeds with no reply, and the command may land after it returns, so the test
    // polls.
    Assert.True( SpinWait.SpinUntil( () => device.Received.EndsWith( "SC_COMM_UNLATCH" ), 2000 ) );
  }

  [Fact]
  public void ErasesSettings()
  {
    Connect( c => c == "SC_COMM_ERASE" ? "\0SC_ERASED\n" : null );
    Assert.True( ch.eraseSettings() );
  }

  [Fact]
  public void SendsLowWithFiveBytes()
  {
    Connect( c => null );
    ch.sendLow( new byte[] { 65, 66, 67, 68, 69, 70 } );
    // Of the six bytes, only the first five, ABCDE, follow the command.
    Assert.True( SpinWait.SpinUntil( () => device.Received == "SC_COMM_OPENSC_COMM_JOHNDOABCDE", 2000 ), device.Received );
  }

  [Fact]
  public void ReadsTwentySettingsBytes()
  {
    Connect( c => c == "SC_COMM_GET" ? "ABCDEFGHIJKLMNOPQRSTUV" : null );
    // Twenty of the 22 reply bytes are kept, with no framing removed.
    Assert.Equal( System.Text.Encoding.ASCII.GetBytes( "ABCDEFGHIJKLMNOPQRST" ), ch.getSettings() );
  }

  [Fact]
  public void UpdatesSettingsInSortedKeyOrder()
  {
    Connect( c => c == "SC_COMM_SETUP" ? "\0SC_COMM_READY\n" : "\0SC_ACK\n" );
    Assert.True( ch.updateSettings( new SortedDictionary<string, string> { { "VDS", "Yes" }, { "ATEMP", "60" }, { "PTEMP", null } } ) );
    // Keys sort as ATEMP, PTEMP, VDS, so the values follow as 60, then No for the null, then Yes,
    // each ended by a NUL.
    Assert.Equal( "SC_COMM_OPENSC_COMM_SETUP60\0No\0Yes\0", device.Received );
  }

  [Fact]
  public void DisconnectClosesThePort()
  {
    Connect( c => null );
    ch.disconnect();
    Assert.True( device.HungUp.Wait( 2000 ) );
  }

  [Fact]
  public void AWrongReplyToOpenThrows()
  {
    device = new SerialController( c => "SC_COMM_BUSY\n" );
    ch = Handler( device.PortName );
    // A reply other than the OK text throws and leaves the handler disconnected, with the port
    // closed.
    Assert.Throws<InvalidDataException>( () => ch.connect() );
    Assert.False( ch.commConnected );
    Assert.Equal( 0, connects );
    Assert.True( device.HungUp.Wait( 2000 ) );
  }

  [Fact]
  public void NoReplyToOpenTimesOutAndClosesThePort()
  {
    device = new SerialController( c => null );
    ch = Handler( device.PortName );
    Assert.Throws<TimeoutException>( () => ch.connect() );
    Assert.True( device.HungUp.Wait( 2000 ) );
  }

  [Fact]
  public void DisconnectWithoutASearchClosesThePort()
  {
    device = new SerialController( c => "\0SC_COMM_OK\n" );
    ch = new commHandler( device.PortName );
    ch.connect();
    ch.disconnect();
    Assert.True( device.HungUp.Wait( 2000 ) );
  }

  [Fact]
  public void TheRateTableIsNotSentOnSerial()
  {
    Connect( c => null );
    // Over serial the rate table is refused, and nothing is sent after the open.
    Assert.False( ch.sendRateTable( new[] { new byte[] { 1 } } ) );
    Assert.Equal( "SC_COMM_OPEN", device.Received );
  }

  [Fact]
  public void GetDiagsWithoutAConnectionReportsDisconnect()
  {
    // /dev/null is never connected; getDiags still returns text and raises Disconnect once.
    commHandler h = Handler( "/dev/null" );
    Assert.False( string.IsNullOrEmpty( h.getDiags() ) );
    Assert.False( h.commConnected );
    Assert.Equal( 1, disconnects );
  }

  [Fact]
  public void UpdateSettingsFailsWhenAnAckIsMissing()
  {
    Connect( c => c == "SC_COMM_SETUP" ? "\0SC_COMM_READY\n" : c == "Yes\0" ? "\0SC_ACK\n" : "\0SC_NAK\n" );
    // ALATCH sorts first and its Yes is acked; VDS then sends No, gets a NAK and throws.
    Assert.Throws<IOException>( () => ch.updateSettings( new SortedDictionary<string, string> { { "ALATCH", "Yes" }, { "VDS", "No" } } ) );
  }
}
