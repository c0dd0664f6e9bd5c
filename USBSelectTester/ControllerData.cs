/*
 * Holds values read from the controller as plain public fields with no logic: diagnostics,
 * calibration config, Modbus settings, an alarm log and several fixed-size tables. Every array is
 * allocated up front, so decoders write into existing arrays by index and never resize them.
 */
using System;

/// <summary>
/// Values read from the Analogue Controller, decoded by commHandler
/// </summary>

namespace AnalogueLaptopProg7
{
  /// <summary>
  /// One alarm log entry; ControllerData keeps four of them in Al.
  /// </summary>
  public struct AlarmRecord
  {
    public DateTime timestamp;
    public double alarm_threshold;
    public double lowest_alarm;
    public double ptc_temp;
    public byte rate_alarm;
  }

  public class ControllerData
  {
    #region diagnostics
    public uint ntc_resistance;
    public short ptc_temperature;
    public short display_ambient;
    public short module_ambient;
    public ushort rsval;
    public ushort gain;
    public uint alarm_threshold;
    public uint pre_threshold;
    public ushort ntc_advalue;
    public ushort ptc_advalue;
    public byte latchByte;
    public byte rate_trigger;
    public byte high_rate_trigger;
    public byte fast_rate_trigger;
    #endregion diagnostics
    #region config
    public ushort sq_wave_pos_dac;
    public ushort sq_wave_neg_dac;
    public ushort fault_dac;
    public byte classATemp;
    public byte classBTemp;
    public double ptc0;
    public double ptc80;
    public double ptc0start;
    public double ptc80start;
    public double ntc_multiplier;
    public short offsetval1;
    public short offsetval2;
    /// <summary>
    /// Three alarm values; the config test expects 10, 20 and 30 here.
    /// </summary>
    public ushort[] alarm_vals = new ushort[ 3 ];
    public sbyte dacOffset;
    #endregion config
    #region modbus
    public byte modbus_address;
    public ushort modbus_baud;
    public byte modbus_parity;
    public int modbus_type;
    #endregion modbus
    public AlarmRecord[] Al = new AlarmRecord[ 4 ];
    /// <summary>
    /// Only the outer arrays are allocated here, with 11, 11 and 8 rows; each row stays null until
    /// assigned.
    /// </summary>
    public ushort[][] ratecheck = new ushort[ 11 ][];
    public ushort[][] high_ratecheck = new ushort[ 11 ][];
    public ushort[][] fast_ratecheck = new ushort[ 8 ][];
    /// <summary>
    /// Fixed at 67 entries; the paged ten-minute read fills every index up to 66.
    /// </summary>
    public uint[] ntc10minvals = new uint[ 67 ];
    public string fw_ver;
    public ushort[] ntccurve = new ushort[ 800 ];
  }
}
