// Stand-in for the Xceed.Utils.Streams library, which can't be had: pass-through streams with only
// the members the format streams call.
using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  public enum ChecksumType
  {
    CRC32
  }

  /// <summary>
  /// Passes every call on to the wrapped stream. Closing it closes the wrapped stream too, unless
  /// Transient is set.
  /// </summary>
  public abstract class PassThroughStream : Stream
  {
    private Stream m_innerStream = null;

    protected PassThroughStream( Stream inner )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );

      m_innerStream = inner;
    }

    public bool Transient { get; set; }

    public override bool CanRead { get { return m_innerStream.CanRead; } }
    public override bool CanSeek { get { return m_innerStream.CanSeek; } }
    public override bool CanWrite { get { return m_innerStream.CanWrite; } }
    public override long Length { get { return m_innerStream.Length; } }

    public override long Position
    {
      get
      {
        return m_innerStream.Position;
      }
      set
      {
        m_innerStream.Position = value;
      }
    }

    public override void Flush()
    {
      m_innerStream.Flush();
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      return m_innerStream.Seek( offset, origin );
    }

    public override void SetLength( long value )
    {
      m_innerStream.SetLength( value );
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      return m_innerStream.Read( buffer, offset, count );
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      m_innerStream.Write( buffer, offset, count );
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing && !this.Transient )
        m_innerStream.Close();

      base.Dispose( disposing );
    }
  }

  /// <summary>
  /// A pass-through stream whose Close leaves the wrapped stream open.
  /// </summary>
  public class TransientStream : PassThroughStream
  {
    public TransientStream( Stream inner ) : base( inner )
    {
      this.Transient = true;
    }
  }

  /// <summary>
  /// While reading, holds back the last ReservedFooter bytes of the wrapped stream, so a body reader
  /// never sees them; GetFooter hands them out.
  /// </summary>
  public class HeaderFooterStream : PassThroughStream
  {
    private byte[] m_footer = new byte[ 0 ];
    private int m_footerCount = 0;

    public HeaderFooterStream( Stream inner ) : base( inner )
    {
    }

    public int ReservedFooter
    {
      get
      {
        return m_footer.Length;
      }
      set
      {
        m_footer = new byte[ value ];
        m_footerCount = 0;
      }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      int reserved = m_footer.Length;

      if( reserved == 0 )
        return base.Read( buffer, offset, count );

      while( m_footerCount < reserved )
      {
        int filled = base.Read( m_footer, m_footerCount, reserved - m_footerCount );

        if( filled == 0 )
          return 0;

        m_footerCount += filled;
      }

      int read = base.Read( buffer, offset, count );

      // The held bytes come out first; the last bytes read are held in their place.
      byte[] combined = new byte[ reserved + read ];
      m_footer.CopyTo( combined, 0 );
      Array.Copy( buffer, offset, combined, reserved, read );
      Array.Copy( combined, 0, buffer, offset, read );
      Array.Copy( combined, read, m_footer, 0, reserved );

      return read;
    }

    public int GetFooter( byte[] buffer, int index )
    {
      // The body reader may have stopped before the end, so the footer is the last bytes.
      byte[] skipped = new byte[ 4096 ];

      while( this.Read( skipped, 0, skipped.Length ) > 0 )
      {
      }

      Array.Copy( m_footer, 0, buffer, index, m_footerCount );

      return m_footerCount;
    }
  }

  /// <summary>
  /// Keeps the CRC-32 of all the data read or written through it.
  /// </summary>
  public class ChecksumStream : PassThroughStream
  {
    private static readonly uint[] s_crc32Table = ChecksumStream.CreateCrc32Table();
    private int m_checksum = 0;

    public ChecksumStream( Stream inner, ChecksumType type ) : base( inner )
    {
    }

    public int Checksum
    {
      get
      {
        return m_checksum;
      }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      int read = base.Read( buffer, offset, count );

      m_checksum = ChecksumStream.CalculateCrc32( buffer, offset, read, m_checksum );

      return read;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      base.Write( buffer, offset, count );

      m_checksum = ChecksumStream.CalculateCrc32( buffer, offset, count, m_checksum );
    }

    /// <summary>
    /// Continues a CRC-32: 0 to start, each result fed to the next call.
    /// </summary>
    public static int CalculateCrc32( byte[] buffer, int offset, int count, int crc )
    {
      uint value = ~(uint)crc;

      for( int i = offset; i < offset + count; i++ )
        value = s_crc32Table[ ( value ^ buffer[ i ] ) & 0xff ] ^ ( value >> 8 );

      return (int)~value;
    }

    private static uint[] CreateCrc32Table()
    {
      uint[] table = new uint[ 256 ];

      for( uint n = 0; n < 256; n++ )
      {
        uint value = n;

        for( int bit = 0; bit < 8; bit++ )
          value = ( ( value & 1 ) != 0 ) ? ( 0xEDB88320 ^ ( value >> 1 ) ) : ( value >> 1 );

        table[ n ] = value;
      }

      return table;
    }
  }
}
