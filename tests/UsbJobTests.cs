using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using USBSelectTester;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

// Each test plugs its own controller into the WinUSBNet stand-in (WINUSBNET_DEVICES, process-wide).
public class UsbJobTests : IDisposable
{
  readonly string devices = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
  readonly string folder;
  readonly commHandler ch = new commHandler();

  public UsbJobTests()
  {
    folder = Path.Combine( devices, "controller" );
    Directory.CreateDirectory( folder );
    File.WriteAllText( Path.Combine( folder, "device.txt" ), "{58D07210-27C1-11DD-BD0B-0800200C9A66} 04D8 0053" );
    // Answers the connect command 01 with 0B, which connectV2 takes as success.
    Reply( "01", "0B" );
    Environment.SetEnvironmentVariable( "WINUSBNET_DEVICES", devices );
  }

  public void Dispose()
  {
    Environment.SetEnvironmentVariable( "WINUSBNET_DEVICES", null );
    Directory.Delete( devices, true );
  }

  void Reply( string command, string hex ) { File.WriteAllText( Path.Combine( folder, command + ".hex" ), hex ); }

  // The packets the device received after the connect, without their trailing zeros.
  string[] Sent() { return File.ReadAllLines( Path.Combine( folder, "sent.log" ) ).Skip( 1 ).Select( l => l.TrimEnd( ' ', '0' ) ).ToArray(); }

  void Connect()
  {
    Assert.True( ch.FindUSBControllerDevice() );
    Assert.True( ch.connectV2() );
  }

  static SortedDictionary<string, string> Settings()
  {
    return new SortedDictionary<string, string> {
      { "ALATCH", "Yes" }, { "PENABLE", "Yes" }, { "VDS", "No" }, { "HAZARDOUS", "Yes" }, { "MAX_AMB", "No" }, { "RATE_CHECK", "Yes" },
      { "PTC0INT", "10" }, { "PTC80INT", "20" }, { "NTCMULTLTR", "25" }, { "CLENGTH", "300" }, { "ATEMP", "60" }, { "PTEMP", "70" }, { "IS_RES", "1000" } };
  }

  [Fact]
  public void FindsTheControllerAndConnects()
  {
    Assert.True( ch.FindUSBControllerDevice() );
    Assert.Equal( 2, ch.version );
    Assert.True( ch.connectV2() );
    // The connect packet is the first sent.log line, two bytes long, which Sent skips.
    Assert.Equal( "01 00", File.ReadAllLines( Path.Combine( folder, "sent.log" ) )[ 0 ] );
  }

  [Fact]
  public void ReadsTheFirmwareVersion()
  {
    Reply( "18", "18 31 2E 30 32 2E 30 33 39" );
    Connect();
    Assert.True( ch.getFWVer() );
    // The echoed 18 is dropped, the next seven ASCII bytes give 1.02.03, and the final byte is not
    // kept.
    Assert.Equal( "1.02.03", ch.cd.fw_ver );
  }

  [Fact]
  public void DecodesDiagnostics()
  {
    // Multi-byte values read little-endian: 10 27 00 00 gives 10000, FE FF gives -2, 88 13 00 00
    // gives 5000 and A0 0F 00 00 gives 4000.
    Reply( "04", "10 27 00 00 FE FF 16 00 00 00 00 00 02 80 01 05 02 88 13 00 00 A0 0F 00 00 15 00 01 03 04 05" );
    Connect();
    ch.getV2Diags();
    Assert.Equal( new object[] { 10000u, (short) -2, (short) 22, (short) 21, (ushort) 512, (ushort) 384, (ushort) 5, (ushort) 2, 5000u, 4000u, (byte) 1, (byte) 3, (byte) 4, (byte) 5 },
      new object[] { ch.cd.ntc_resistance, ch.cd.ptc_temperature, ch.cd.module_ambient, ch.cd.display_ambient, ch.cd.ntc_advalue, ch.cd.ptc_advalue, ch.cd.rsval, ch.cd.gain,
        ch.cd.alarm_threshold, ch.cd.pre_threshold, ch.cd.latchByte, ch.cd.rate_trigger, ch.cd.high_rate_trigger, ch.cd.fast_rate_trigger } );
  }

  [Fact]
  public void ReturnsTheSettingsBytes()
  {
    Reply( "03", "03 07 09" );
    Connect();
    byte[] settings = ch.getSettings();
    // The whole 64-byte buffer comes back, with the echo byte included and the rest zero.
    Assert.Equal( 64, settings.Length );
    Assert.Equal( new byte[] { 3, 7, 9, 0 }, settings.Take( 4 ) );
    Assert.Equal( new[] { "03" }, Sent() );
  }

  [Fact]
  public void DecodesConfig()
  {
    // DAC values are big-endian (00 01 is 256) and PTC values little-endian thousandths (69 05 is
    // 1385, so 1.385). The NTC multiplier is in tenths (19 is 2.5), and 0A 00 14 00 1E 00 gives
    // alarm values 10, 20, 30.
    Reply( "08", "00 01 00 02 00 03 46 50 69 05 DC 05 E8 03 D0 07 19 FE 05 0A 00 14 00 1E 00 FF" );
    Connect();
    Assert.True( ch.getConfig() );
    Assert.Equal( new object[] { (ushort) 256, (ushort) 512, (ushort) 768, (byte) 70, (byte) 80, 1.385, 1.5, 1.0, 2.0, 2.5, (short) -2, (short) 5, (sbyte) -1 },
      new object[] { ch.cd.sq_wave_pos_dac, ch.cd.sq_wave_neg_dac, ch.cd.fault_dac, ch.cd.classATemp, ch.cd.classBTemp, ch.cd.ptc0, ch.cd.ptc80, ch.cd.ptc0start, ch.cd.ptc80start,
        ch.cd.ntc_multiplier, ch.cd.offsetval2, ch.cd.offsetval1, ch.cd.dacOffset } );
    Assert.Equal( new ushort[] { 10, 20, 30 }, ch.cd.alarm_vals );
  }

  [Fact]
  public void DecodesModbusSettings()
  {
    // Address 07, and baud 80 25, which little-endian is 9600.
    Reply( "11", "11 00 00 07 80 25 02 00 00 00 00 00 41" );
    Connect();
    ch.getModbusSettings();
    Assert.Equal( new object[] { (byte) 7, (ushort) 9600, (byte) 2, 1 }, new object[] { ch.cd.modbus_address, ch.cd.modbus_baud, ch.cd.modbus_parity, ch.cd.modbus_type } );
  }

  [Fact]
  public void DecodesTheAlarmLog()
  {
    // Seconds, minutes, hours, day, month and two-digit year come first, giving 10:15:30 on 5 June
    // 2024; 39 30 00 is 12345 tenths, so 1234.5, and FF FF is -0.1.
    Reply( "10", "1E 0F 0A 05 06 18 39 30 00 E8 03 00 FF FF 01" );
    Connect();
    Assert.True( ch.getAlarmLog() );
    Assert.Equal( new DateTime( 2024, 6, 5, 10, 15, 30 ), ch.cd.Al[ 0 ].timestamp );
    Assert.Equal( new object[] { 1234.5, 100.0, -0.1, (byte) 1 }, new object[] { ch.cd.Al[ 0 ].alarm_threshold, ch.cd.Al[ 0 ].lowest_alarm, ch.cd.Al[ 0 ].ptc_temp, ch.cd.Al[ 0 ].rate_alarm } );
    Assert.Equal( new DateTime( 2001, 1, 18 ), ch.cd.Al[ 3 ].timestamp );
  }

  [Fact]
  public void SetsTheTime()
  {
    Reply( "0F", "0D" );
    Connect();
    // Seven bytes are given, but only the first six follow command 0F.
    Assert.True( ch.updateTime( new byte[] { 30, 15, 10, 5, 6, 24, 99 } ) );
    Assert.Equal( new[] { "0F 1E 0F 0A 05 06 18" }, Sent() );
  }

  [Fact]
  public void SendsTheRateTableLastRowFirst()
  {
    Reply( "15", "0D" );
    Connect();
    Assert.True( ch.sendRateTable( new[] { new byte[] { 1, 2 }, new byte[] { 3, 4 }, new byte[] { 5, 6 } } ) );
    // Rows are sent last first, with each row's bytes in their own order.
    Assert.Equal( new[] { "15 05 06 03 04 01 02" }, Sent() );
  }

  [Fact]
  public void DecodesTheRateCheck()
  {
    // Each of the 60 bytes after 0D becomes one value: 22 fill the 11 rate rows, 22 the high-rate
    // rows and 16 the 8 fast-rate rows.
    Reply( "14", "0D " + string.Join( " ", Enumerable.Range( 1, 60 ).Select( b => b.ToString( "X2" ) ) ) );
    Connect();
    Assert.True( ch.getRateCheck() );
    Assert.Equal( new ushort[] { 1, 2 }, ch.cd.ratecheck[ 0 ] );
    Assert.Equal( new ushort[] { 21, 22 }, ch.cd.ratecheck[ 10 ] );
    Assert.Equal( new ushort[] { 23, 24 }, ch.cd.high_ratecheck[ 0 ] );
    Assert.Equal( new ushort[] { 43, 44 }, ch.cd.high_ratecheck[ 10 ] );
    Assert.Equal( new ushort[] { 45, 46 }, ch.cd.fast_ratecheck[ 0 ] );
    Assert.Equal( new ushort[] { 59, 60 }, ch.cd.fast_ratecheck[ 7 ] );
  }

  [Fact]
  public void ReadsTheTenMinuteValuesFromFourPages()
  {
    // Value 21 spans pages 4 and 3; value 66 ends the 9 bytes kept of page 1.
    Reply( "13-04", "10 27 00" + string.Concat( Enumerable.Repeat( " 00", 60 ) ) + " 01" );
    // Values are three bytes little-endian, so page 4's final 01 plus page 3's 02 00 give 0x201.
    // Three 64-byte pages hold 64 values, leaving 9 bytes of page 1 for values 64 to 66.
    Reply( "13-03", "02 00" );
    Reply( "13-02", "00" );
    Reply( "13-01", "00 00 00 00 00 00 03 00 01 FF" );
    Connect();
    Assert.True( ch.get10Min() );
    Assert.Equal( new uint[] { 10000, 0x201, 0x10003 }, new[] { ch.cd.ntc10minvals[ 0 ], ch.cd.ntc10minvals[ 21 ], ch.cd.ntc10minvals[ 66 ] } );
    Assert.Equal( new[] { "13 04", "13 03", "13 02", "13 01" }, Sent() );
  }

  [Fact]
  public void ReadsTheNtcCurveFromTwentyFivePages()
  {
    // Each 64-byte page holds 32 little-endian ushorts, so 25 pages fill all 800 entries; each
    // page's first and last pairs carry its page number.
    for ( int page = 0; page < 25; page++ )
      Reply( $"16-{page:X2}", $"01 {page:X2}" + string.Concat( Enumerable.Repeat( " 00", 60 ) ) + $" 02 {page:X2}" );
    Connect();
    Assert.True( ch.getNTCCurve() );
    // Page 24 (0x18) ends 02 18, so entry 799 is 0x1802; page 1 starts 01 01, so entry 32 is
    // 0x101.
    Assert.Equal( new ushort[] { 1, 2, 0x101, 0x1802 }, new[] { ch.cd.ntccurve[ 0 ], ch.cd.ntccurve[ 31 ], ch.cd.ntccurve[ 32 ], ch.cd.ntccurve[ 799 ] } );
  }

  [Fact]
  public void SendsTheNtcCurvePages()
  {
    Reply( "16", "0D" );
    Connect();
    Assert.True( ch.sendNTCCurve() );
    // Expected strings get the same trailing-zero trim as Sent, so pages 00 and 10 still compare
    // equal.
    Assert.Equal( Enumerable.Range( 0, 25 ).Select( p => ( "16 " + p.ToString( "X2" ) ).TrimEnd( ' ', '0' ) ), Sent() );
  }

  [Fact]
  public void SendsCommandData()
  {
    Reply( "12", "0D" );
    Connect();
    // The length argument limits the payload to three of the four bytes.
    Assert.True( ch.sendCmdData( commHandler.USBCMD.SC_COMM_SENDMODBUS, new byte[] { 7, 8, 9, 10 }, 3 ) );
    Assert.Equal( new[] { "12 07 08 09" }, Sent() );
  }

  [Fact]
  public void UpdatesSettingsAfterReady()
  {
    Reply( "02", "0A" );
    Reply( "09", "0E" );
    Connect();
    Assert.True( ch.updateSettings( Settings() ) );
    // Command 02 must get 0A first. Then 09 sends flag byte AC, then 10, 20, 25, 300 as 01 2C, 60,
    // 70, and 1000 as 03 E8.
    Assert.Equal( new[] { "02", "09 AC 0A 14 19 01 2C 3C 46 03 E8" }, Sent() );
  }

  [Fact]
  public void UnlatchesRelays()
  {
    Reply( "06", "0B" );
    Connect();
    Assert.True( ch.rstRelays() );
    Assert.Equal( new[] { "06" }, Sent() );
  }

  [Fact]
  public void ErasesSettings()
  {
    Reply( "00", "0C" );
    Connect();
    Assert.True( ch.eraseSettings() );
    // The erase command is 00, which the zero trim leaves as an empty line.
    Assert.Equal( new[] { "" }, Sent() );
  }

  [Fact]
  public void DisconnectsWithoutError()
  {
    Connect();
    ch.disconnect();
    Assert.Null( ch.responseString );
  }

  [Fact]
  public void ConnectV2BeforeASuccessfulSearchThrows()
  {
    Directory.Delete( folder, true );
    Assert.False( ch.FindUSBControllerDevice() );
    Assert.Equal( 1, ch.version );
    // The exact type must be Exception, not a subtype.
    Assert.Equal( typeof( Exception ), Assert.ThrowsAny<Exception>( () => ch.connectV2() ).GetType() );
  }

  [Fact]
  public void ASilentDeviceTimesOut()
  {
    File.Delete( Path.Combine( folder, "01.hex" ) );
    Assert.True( ch.FindUSBControllerDevice() );
    Assert.Throws<TimeoutException>( () => ch.connectV2() );
  }

  [Fact]
  public void AWrongReplyCodeGivesFalse()
  {
    Connect();
    Reply( "01", "0C" );
    Assert.False( ch.connectV2() );
    // Each command gets 0E instead of its success code, and the firmware reply echoes 17 instead
    // of 18, so each call returns false rather than throwing.
    foreach ( string command in new[] { "0F", "14", "15", "12", "06" } ) Reply( command, "0E" );
    Reply( "18", "17 31" );
    Reply( "00", "0E" );
    Assert.False( ch.updateTime( new byte[ 6 ] ) );
    Assert.False( ch.getRateCheck() );
    Assert.False( ch.sendRateTable( new[] { new byte[] { 1 } } ) );
    Assert.False( ch.sendCmdData( commHandler.USBCMD.SC_COMM_SENDMODBUS, new byte[ 1 ], 1 ) );
    Assert.False( ch.rstRelays() );
    Assert.False( ch.getFWVer() );
    Assert.False( ch.eraseSettings() );
  }

  [Fact]
  public void UpdateSettingsFailsWithoutReadyOrWithAMissingKey()
  {
    Reply( "02", "0B" );
    Connect();
    // A 0B instead of 0A to command 02 throws IOException; a missing key throws
    // KeyNotFoundException.
    Assert.Throws<IOException>( () => ch.updateSettings( Settings() ) );
    Reply( "02", "0A" );
    SortedDictionary<string, string> settings = Settings();
    settings.Remove( "IS_RES" );
    Assert.Throws<KeyNotFoundException>( () => ch.updateSettings( settings ) );
  }

  [Fact]
  public void FindForgetsARememberedDeviceThatHasGone()
  {
    Assert.True( ch.FindUSBControllerDevice() );
    Directory.Move( folder, devices + "-gone" );
    // The first failed search after the device goes keeps version 2; only a second one drops it to
    // 1.
    Assert.False( ch.FindUSBControllerDevice() );
    Assert.Equal( 2, ch.version );
    Assert.False( ch.FindUSBControllerDevice() );
    Assert.Equal( 1, ch.version );
    Directory.Move( devices + "-gone", folder );
    Assert.True( ch.FindUSBControllerDevice() );
  }
}
