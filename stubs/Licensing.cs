// Stand-in for the Xceed.Utils.Licensing library, which can't be had. No licence server or key
// list is available, so CompressionFormatsLicense refuses every key.
using System;
using System.ComponentModel;

namespace Xceed.Utils.Licensing
{
  public enum LicenseProduct
  {
    XceedZipNET,
    XceedZipNETCF,
    XceedFtpNET,
    XceedZipNETSfx,
    XceedRealTimeZipNET,
    XceedRealTimeZipNETCF,
    XceedRealTimeZipSilverlight,
    XceedRealTimeZipPhone
  }

  public enum FeatureID
  {
    XceedCompressedStreamEncryption
  }

  public abstract class XceedLicense
  {
    public LicenseProduct Product { get; }
    public int VersionMajor { get; }
    public int VersionMinor { get; }
  }

  public class CompressionFormatsLicense : XceedLicense
  {
    public static XceedLicense CreateLicense( string licenseKey, Type type )
    {
      throw new LicenseException( type, null, "The license key \"" + licenseKey + "\" could not be verified: no license can be granted." );
    }
  }
}
