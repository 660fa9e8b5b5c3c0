/*
 * Keeps a process-wide list of licenses built from keys. Setting LicenseKey builds a license from
 * the key, stores the key and forwards it to the compression library's licenser. VerifyLicense,
 * called from the stream constructors, builds a license from an empty key when the list is empty
 * and the code is not at design time. The feature overload checks whether any stored license
 * unlocks encryption, and throws a license exception naming the most recently added license's
 * version if none does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Licensing;

namespace Xceed.Compression.Formats
{
  static public class Licenser
  {
    /// <summary>
    /// Holds one entry per product and major/minor version, because CreateLicense replaces an
    /// existing match instead of adding a duplicate.
    /// </summary>
    static private List<XceedLicense> s_licenseList = new List<XceedLicense>();
    static private string s_licenseKey = String.Empty;

    #region public properties

    static public string LicenseKey
    {
      get
      {
        return s_licenseKey;
      }
      set
      {
        if( value == null )
          throw new ArgumentNullException( "LicenseKey" );

        // The license is built before the key is stored, so a key that makes CreateLicense throw
        // leaves s_licenseKey unchanged.
        CreateLicense( value );

        s_licenseKey = value;
        Xceed.Compression.Licenser.LicenseKey = s_licenseKey;
      }
    }

    #endregion public properties

    #region internal methods

    static internal void VerifyLicense()
    {
      // At design time nothing is created, so the list can stay empty.
      if( ( s_licenseList.Count == 0 ) && ( LicenseManager.UsageMode != LicenseUsageMode.Designtime ) )
        CreateLicense( String.Empty );
    }

    static internal void VerifyLicense( FeatureID featureId )
    {
      Licenser.VerifyLicense();

      // With an empty list, as at design time, the feature check is skipped.
      if( s_licenseList.Count == 0 )
        return;

      string feature = null;

      switch( featureId )
      {
        case FeatureID.XceedCompressedStreamEncryption:
          if( !Licenser.AllowXceedCompressedStreamEncryption )
            feature = "XceedCompressedStream encryption feature available in Xceed Zip for .NET v3.5 or higher";
          break;
      }

      if( feature != null )
      {
        // The most recently added license supplies the version shown in the message.
        XceedLicense license = s_licenseList[ s_licenseList.Count - 1 ];

        ThrowException.ThrowLicenseException( null, null,
          "You are using a v" + license.VersionMajor + "." + license.VersionMinor + " registered license key but are accessing the " +
          feature + "." );
      }
    }

    #endregion internal methods

    #region private methods

    static private void CreateLicense( string licenseKey )
    {
      XceedLicense newLicense = CompressionFormatsLicense.CreateLicense( licenseKey, typeof( Licenser ) );

      // The lock covers the remove-then-add. Breaking right after Remove stops the foreach before
      // it continues over a list that has changed.
      lock( ( ( ICollection )s_licenseList ).SyncRoot )
      {
        foreach( CompressionFormatsLicense license in s_licenseList )
        {
          if( ( license.Product == newLicense.Product ) && ( license.VersionMajor == newLicense.VersionMajor ) && ( license.VersionMinor == newLicense.VersionMinor ) )
          {
            s_licenseList.Remove( license );
            break;
          }
        }
        s_licenseList.Add( newLicense );
      }
    }

    /// <summary>
    /// True when any stored license is for a listed product at a high enough version. The first
    /// group needs 3.5 or later, so 3.4 fails and 4.0 passes; the second group accepts any major
    /// version from 1.
    /// </summary>
    static internal bool AllowXceedCompressedStreamEncryption
    {
      get
      {
        foreach( XceedLicense license in s_licenseList )
        {
          switch( license.Product )
          {
            case LicenseProduct.XceedZipNET:
            case LicenseProduct.XceedZipNETCF:
            case LicenseProduct.XceedFtpNET:
            case LicenseProduct.XceedZipNETSfx:
              if( ( license.VersionMajor > 3 ) || ( ( license.VersionMajor == 3 ) && ( license.VersionMinor >= 5 ) ) )
                return true;
              break;

            case LicenseProduct.XceedRealTimeZipNET:
            case LicenseProduct.XceedRealTimeZipNETCF:
            case LicenseProduct.XceedRealTimeZipSilverlight:
            case LicenseProduct.XceedRealTimeZipPhone:
              if( license.VersionMajor >= 1 )
                return true;
              break;
          }
        }

        return false;
      }
    }

    #endregion private methods	
  }
}
