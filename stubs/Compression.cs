// Stand-in for the Xceed.Compression core library, which can't be had: raw deflate through
// System.IO.Compression.DeflateStream, and LZMA through the compressor classes in LZMA.cs.
using System;
using System.IO;
using System.IO.Compression;
using Xceed.Compression.LZMA;
using Xceed.Utils.Streams;

namespace Xceed.Compression
{
  public enum CompressionMethod
  {
    Deflated = 8
  }

  public enum CompressionLevel
  {
    None = 0,
    Lowest = 1,
    Normal = 6,
    Highest = 9
  }

  public static class Licenser
  {
    /// <summary>
    /// Kept as given: the formats' licenser sets it only once its own check has passed.
    /// </summary>
    public static string LicenseKey { get; set; } = String.Empty;
  }

  /// <summary>
  /// Compresses on Write or decompresses on Read, whichever comes first. Closing it finishes the
  /// compressed data, and closes the wrapped stream unless Transient is set.
  /// </summary>
  public class CompressedStream : Stream
  {
    // The formats add this to the level to ask for a raw deflate body, with no zlib wrapper.
    private const int RawDeflateFlag = 128;
    // A final block holding nothing but its end code: the whole body of empty data.
    private static readonly byte[] s_emptyDeflateBody = new byte[] { 0x03, 0x00 };

    private Stream m_innerStream = null;
    private Stream m_bodyStream = null;
    private System.IO.Compression.CompressionLevel m_level = System.IO.Compression.CompressionLevel.Optimal;
    private bool m_enforceFormatIntegrity = true;
    private ManagedLZMACompressor m_compressor = null;
    private bool m_bodyWritten = false;

    public CompressedStream( Stream inner, CompressionMethod method, CompressionLevel level, bool enforceFormatIntegrity )
    {
      m_innerStream = inner;
      m_enforceFormatIntegrity = enforceFormatIntegrity;

      switch( (CompressionLevel)( (int)level & ~RawDeflateFlag ) )
      {
        case CompressionLevel.None:
          m_level = System.IO.Compression.CompressionLevel.NoCompression;
          break;
        case CompressionLevel.Lowest:
          m_level = System.IO.Compression.CompressionLevel.Fastest;
          break;
        case CompressionLevel.Highest:
          m_level = System.IO.Compression.CompressionLevel.SmallestSize;
          break;
      }
    }

    public CompressedStream( Stream inner, ManagedLZMACompressor compressor )
    {
      m_innerStream = inner;
      m_compressor = compressor;
    }

    public CompressedStream( Stream inner, ManagedLZMADecompressor decompressor )
    {
      m_innerStream = inner;
      m_bodyStream = decompressor.CreateReader( new TransientStream( inner ) );
    }

    public bool Transient { get; set; }

    public override bool CanRead { get { return m_innerStream.CanRead; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return m_innerStream.CanWrite; } }
    public override long Length { get { throw new NotSupportedException(); } }

    public override long Position
    {
      get
      {
        throw new NotSupportedException();
      }
      set
      {
        throw new NotSupportedException();
      }
    }

    public override void Flush()
    {
      if( m_bodyStream != null )
        m_bodyStream.Flush();
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException();
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException();
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      if( m_bodyStream == null )
        m_bodyStream = new DeflateStream( m_innerStream, CompressionMode.Decompress, true );

      try
      {
        return m_bodyStream.Read( buffer, offset, count );
      }
      catch( InvalidDataException ) when( !m_enforceFormatIntegrity )
      {
        // A damaged body ends the data where it breaks.
        return 0;
      }
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      if( m_compressor != null )
      {
        this.WriteCompressed( buffer, offset, count, false );
        return;
      }

      if( m_bodyStream == null )
        m_bodyStream = new DeflateStream( m_innerStream, m_level, true );

      m_bodyStream.Write( buffer, offset, count );
      m_bodyWritten |= ( count > 0 );
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if( m_compressor != null )
          this.WriteCompressed( null, 0, 0, true );

        // DeflateStream writes nothing at all when it was given no data.
        if( ( m_bodyStream is DeflateStream ) && m_bodyStream.CanWrite && !m_bodyWritten )
          m_innerStream.Write( s_emptyDeflateBody, 0, s_emptyDeflateBody.Length );

        if( m_bodyStream != null )
          m_bodyStream.Close();

        if( !this.Transient )
          m_innerStream.Close();

        m_compressor = null;
        m_bodyStream = null;
      }

      base.Dispose( disposing );
    }

    private void WriteCompressed( byte[] buffer, int offset, int count, bool final )
    {
      byte[] output = null;
      int outputCount = m_compressor.Compress( buffer, offset, count, final, ref output );

      m_innerStream.Write( output, 0, outputCount );
    }
  }
}
