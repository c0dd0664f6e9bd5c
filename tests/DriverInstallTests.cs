using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class DriverInstallTests
{
  // Starts the installer as README does: MONO_IOMAP=all, the setupapi stand-in's folders, no input.
  static string Install( string store, string tmp )
  {
    string bin = AppDomain.CurrentDomain.BaseDirectory;
    var start = new ProcessStartInfo( "mono", Path.Combine( bin, "AnalogueDriverInstall.exe" ) )
    { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
    start.EnvironmentVariables[ "MONO_IOMAP" ] = "all";
    start.EnvironmentVariables[ "LD_LIBRARY_PATH" ] = Path.GetFullPath( Path.Combine( bin, "../../../../stubs/setupapi" ) );
    start.EnvironmentVariables[ "SETUPAPI_INF_DIR" ] = store;
    start.EnvironmentVariables[ "TMPDIR" ] = tmp;
    using ( Process p = Process.Start( start ) )
    {
      // Closing input at once keeps any prompt from waiting.
      p.StandardInput.Close();
      string output = p.StandardOutput.ReadToEnd();
      p.WaitForExit();
      return output;
    }
  }

  static string TempDir()
  {
    string dir = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
    Directory.CreateDirectory( dir );
    return dir;
  }

  [Fact]
  public void StagesThePackageAndStoresTheInfWithItsCatalog()
  {
    string store = TempDir(), tmp = TempDir();
    string output = Install( store, tmp );
    Assert.Contains( "Driver installed ok", output );
    Assert.Contains( "mchpwinusb.cat", output );
    // The INF staged under the temp folder is stored unchanged as oem0.inf, beside oem0.cat.
    Assert.Equal( File.ReadAllText( Path.Combine( tmp, "mchp_install", "mchpwinusb.inf" ) ), File.ReadAllText( Path.Combine( store, "oem0.inf" ) ) );
    Assert.True( File.Exists( Path.Combine( store, "oem0.cat" ) ) );
    Assert.Contains( "USB\\VID_04D8&PID_0053", File.ReadAllText( Path.Combine( store, "oem0.inf" ) ) );
    // A second install into the same store takes the next name, oem1.inf.
    Install( store, tmp );
    Assert.True( File.Exists( Path.Combine( store, "oem1.inf" ) ) );
  }

  [Fact]
  public void PrintsTheErrorCodeWhenTheStoreCannotBeWritten()
  {
    // A store directory that does not exist makes the install fail, and the printed error code is
    // checked.
    string output = Install( Path.Combine( TempDir(), "missing" ), TempDir() );
    Assert.Contains( "Error installing driver file: 00000002", output );
  }
}
