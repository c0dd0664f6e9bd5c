/*
 * Connects to the controller over USB if a device is found, else over the serial port passed as
 * the first argument, and prints what it reads. With neither, it lists the serial ports. Event
 * handlers print connect and disconnect as they happen.
 */
using System;
using USBSelectTester;

/// <summary>
/// Example: finds the Analogue Controller on USB, else uses the serial port named on the command
/// line, and prints what it reads.
/// </summary>

namespace USBSelectTesterExample
{
  class Program
  {
    static void Main( string[] args )
    {
      // A first argument becomes the serial port, but the USB search is still tried first.
      commHandler ch = args.Length > 0 ? new commHandler( args[ 0 ] ) : new commHandler();
      ch.ConnectSuccess += ( s, e ) => Console.WriteLine( "Connected" );
      ch.Disconnect += ( s, e ) => Console.WriteLine( "Disconnected" );
      if ( ch.FindUSBControllerDevice() )
      {
        Console.WriteLine( "USB connect: " + ch.connectV2() );
        // Both calls fill ch.cd, which the lines below print.
        ch.getFWVer();
        ch.getV2Diags();
        Console.WriteLine( "Firmware: " + ch.cd.fw_ver );
        Console.WriteLine( $"NTC resistance: {ch.cd.ntc_resistance}, PTC temperature: {ch.cd.ptc_temperature}, module ambient: {ch.cd.module_ambient}, display ambient: {ch.cd.display_ambient}" );
        Console.WriteLine( $"NTC A/D: {ch.cd.ntc_advalue}, PTC A/D: {ch.cd.ptc_advalue}, rsval: {ch.cd.rsval}, gain: {ch.cd.gain}" );
        Console.WriteLine( $"Alarm threshold: {ch.cd.alarm_threshold}, pre-threshold: {ch.cd.pre_threshold}, latch: {ch.cd.latchByte}, rate triggers: {ch.cd.rate_trigger} {ch.cd.high_rate_trigger} {ch.cd.fast_rate_trigger}" );
      }
      else if ( ch.comPort != null )
      {
        // The serial path prints reply strings rather than decoded fields.
        ch.connect();
        Console.WriteLine( "Diagnostics: " + ch.getDiags() );
        Console.WriteLine( "Calibration: " + ch.getCal() );
      }
      else Console.WriteLine( "Serial ports: " + string.Join( " ", commHandler.getPortList() ) );
      // Runs after whichever branch was taken.
      ch.disconnect();
    }
  }
}
