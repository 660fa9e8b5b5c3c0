using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xceed.Compression.Formats;
using Xunit;
using CompressionLevel = Xceed.Compression.CompressionLevel;

// The licence context is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Xceed.Compression.Formats.Tests
{
  public class FormatTests
  {
    private class DesignTimeContext : LicenseContext
    {
      public override LicenseUsageMode UsageMode
      {
        get
        {
          return LicenseUsageMode.Designtime;
        }
      }
    }

    /// <summary>
    /// 6,000 bytes: 200 copies of a 30-character phrase. It is repetitive enough that both formats
    /// must come out shorter than it.
    /// </summary>
    private static readonly byte[] s_data = Encoding.ASCII.GetBytes( String.Concat( System.Linq.Enumerable.Repeat( "gzip and LZMA format streams. ", 200 ) ) );

    public FormatTests()
    {
      // The tests run behind the licence check, in the design-time branch it already has.
      LicenseManager.CurrentContext = new DesignTimeContext();
    }

    [Fact]
    public void GZipCompressIsReadByGZipStream()
    {
      byte[] compressed = GZipCompressedStream.Compress( s_data );
      MemoryStream output = new MemoryStream();

      // Reading the output with the framework's GZipStream shows it is standard gzip, not just
      // data this library can read.
      using( GZipStream gzip = new GZipStream( new MemoryStream( compressed ), CompressionMode.Decompress ) )
        gzip.CopyTo( output );

      Assert.True( compressed.Length < s_data.Length );
      Assert.Equal( s_data, output.ToArray() );
    }

    [Fact]
    public void GZipDecompressReadsGZipStream()
    {
      MemoryStream compressed = new MemoryStream();

      using( GZipStream gzip = new GZipStream( compressed, CompressionMode.Compress ) )
        gzip.Write( s_data, 0, s_data.Length );

      // The using block has closed compressed, but a closed MemoryStream still gives its bytes
      // through ToArray.
      Assert.Equal( s_data, GZipCompressedStream.Decompress( compressed.ToArray() ) );
    }

    [Fact]
    public void GZipHeaderFieldsReadBack()
    {
      // Whole seconds in UTC, since a gzip header stores its time in seconds. The value read back
      // is compared after ToUniversalTime.
      DateTime time = new DateTime( 2020, 5, 17, 8, 30, 15, DateTimeKind.Utc );
      // The extra field holds a 0 byte, which must come back because that field is length-counted,
      // unlike the zero-ended name and comment.
      GZipHeader header = new GZipHeader( true, true, time, new byte[] { 65, 66, 2, 0, 7, 9 }, "notes.txt", "a comment" );
      MemoryStream compressed = new MemoryStream();

      using( GZipCompressedStream stream = new GZipCompressedStream( compressed, header, CompressionLevel.Normal ) )
        stream.Write( s_data, 0, s_data.Length );

      using( GZipCompressedStream stream = new GZipCompressedStream( new MemoryStream( compressed.ToArray() ), CompressionLevel.Normal, true ) )
      {
        Assert.Equal( "notes.txt", stream.Header.FileName );
        Assert.Equal( "a comment", stream.Header.Comment );
        Assert.Equal( new byte[] { 65, 66, 2, 0, 7, 9 }, stream.Header.ExtraHeader );
        Assert.True( stream.Header.IsTextFile );
        Assert.True( stream.Header.HasHeaderChecksum );
        Assert.Equal( time, stream.Header.LastWriteDateTime.ToUniversalTime() );
        Assert.Equal( s_data, ReadAll( stream ) );
      }
    }

    [Fact]
    public void GZipRejectsBadSignatureDamagedCrcAndLockedHeader()
    {
      byte[] compressed = GZipCompressedStream.Compress( s_data );

      byte[] badSignature = (byte[])compressed.Clone();
      // Byte 1 is the second byte of the gzip magic number.
      badSignature[ 1 ] = 0;
      Assert.Throws<IOException>( () => GZipCompressedStream.Decompress( badSignature ) );

      byte[] badCrc = (byte[])compressed.Clone();
      // The gzip trailer is the CRC-32 and then the input size, 4 bytes each, so Length - 8 is the
      // first CRC byte.
      badCrc[ badCrc.Length - 8 ] ^= 0xff;
      Assert.Equal( "The calculated checksum differs from the stored checksum.",
        Assert.Throws<IOException>( () => GZipCompressedStream.Decompress( badCrc ) ).Message );

      GZipHeader header = new GZipHeader();
      // Once a stream has taken the header, its fields can no longer be set.
      using( new GZipCompressedStream( new MemoryStream(), header, CompressionLevel.Normal ) )
        Assert.Throws<InvalidOperationException>( () => header.FileName = "late.txt" );
    }

    [Fact]
    public void LZMAStreamsRoundTrip()
    {
      MemoryStream compressed = new MemoryStream();

      using( LZMACompressedStream stream = new LZMACompressedStream( compressed ) )
        stream.Write( s_data, 0, s_data.Length );

      byte[] bytes = compressed.ToArray();
      Assert.True( bytes.Length < s_data.Length );

      using( LZMACompressedStream stream = new LZMACompressedStream( new MemoryStream( bytes ) ) )
        Assert.Equal( s_data, ReadAll( stream ) );

      Assert.Equal( s_data, LZMACompressedStream.Decompress( LZMACompressedStream.Compress( s_data ) ) );

      // The header of a 256-byte input, cut after the first byte of the 8-byte size field.
      Assert.Throws<IOException>( () => LZMACompressedStream.Decompress( new byte[] { bytes[ 0 ], bytes[ 1 ], bytes[ 2 ], bytes[ 3 ], bytes[ 4 ], 0 } ) );
    }

    [Fact]
    public void EmptyInputComesBackEmpty()
    {
      Assert.Empty( GZipCompressedStream.Decompress( new byte[ 0 ] ) );
      Assert.Empty( LZMACompressedStream.Decompress( new byte[ 0 ] ) );
    }

    [Fact]
    public void RunTimeLicenceRefusesKeyAndStreams()
    {
      // This context lasts only for this test: xUnit builds a new FormatTests for each test, and
      // the constructor puts the design-time one back.
      LicenseManager.CurrentContext = new LicenseContext();

      Assert.Throws<LicenseException>( () => Licenser.LicenseKey = "ANY-KEY" );
      Assert.Throws<LicenseException>( () => new GZipCompressedStream( new MemoryStream() ) );
      Assert.Throws<LicenseException>( () => new LZMACompressedStream( new MemoryStream() ) );
    }

    [Fact]
    public void WritingStreamRefusesReadsAndClosesOnFailedFlush()
    {
      using( GZipCompressedStream stream = new GZipCompressedStream( new MemoryStream() ) )
      {
        stream.Write( s_data, 0, 10 );
        // A stream that has been written to refuses to read.
        Assert.Throws<InvalidOperationException>( () => stream.Read( new byte[ 10 ], 0, 10 ) );
      }

      FailingStream output = new FailingStream();
      // Not in a using block, because its Dispose is the call expected to throw.
      GZipCompressedStream failing = new GZipCompressedStream( output );
      failing.Write( s_data, 0, s_data.Length );
      // Fail is set only after the data went in, so the failing write comes during Dispose.
      output.Fail = true;

      Assert.Throws<IOException>( () => failing.Dispose() );
      // A closed MemoryStream reports CanWrite false, so this shows the output was closed even
      // though Dispose threw.
      Assert.False( output.CanWrite );
    }

    private class FailingStream : MemoryStream
    {
      public bool Fail;

      public override void Write( byte[] buffer, int offset, int count )
      {
        if( this.Fail )
          throw new IOException( "Write failed." );

        base.Write( buffer, offset, count );
      }
    }

    private static byte[] ReadAll( Stream stream )
    {
      MemoryStream output = new MemoryStream();
      stream.CopyTo( output );
      return output.ToArray();
    }
  }
}
