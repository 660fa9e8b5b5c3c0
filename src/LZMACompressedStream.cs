/*
 * Frames LZMA data with a 13-byte header: 5 bytes of LZMA properties followed by an 8-byte
 * uncompressed size. When writing, it emits the properties and a size of -1 and uses an
 * end-of-stream marker. When reading, it parses the header, sets up a decompressor and returns a
 * CompressedStream over the rest of the data. There is no footer, so both footer hooks do nothing.
 * Static helpers compress or decompress a whole buffer in memory.
 */
using System;
using System.IO;
using Xceed.Compression;
using Xceed.Compression.LZMA;
using Xceed.Utils.Exceptions;

namespace Xceed.Compression.Formats
{
  public class LZMACompressedStream : FormattedCompressedStream
  {
    /// <summary>
    /// WriteHeader sets UseEndOfStreamMarker on this object, so options passed in by a caller are
    /// changed.
    /// </summary>
    private LZMAOptions m_options = null;

    public LZMACompressedStream( Stream inner ) : this( inner, null )
    {
    }

    /// <summary>
    /// Null options means a default LZMAOptions.
    /// </summary>
    public LZMACompressedStream( Stream inner, LZMAOptions options ) : base( inner )
    {
      Licenser.VerifyLicense();

      if( options == null )
        options = new LZMAOptions();

      m_options = options;
    }

    public static byte[] Compress( byte[] buffer )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      return LZMACompressedStream.Compress( buffer, 0, buffer.Length );
    }

    public static byte[] Compress( byte[] buffer, int offset, int count )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter cannot be less than zero." );

      if( count < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );

      if( count > ( buffer.Length - offset ) )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

      // Left open for ToArray after the LZMA stream has been disposed.
      MemoryStream compressedStream = new MemoryStream();

      using( LZMACompressedStream stream = new LZMACompressedStream( compressedStream ) ) //a valid Compress key is required to execute this line
      {
        // The first Write emits the header, and disposal at the end of the using block closes the
        // compressed body.
        stream.Write( buffer, offset, count );
        stream.Transient = true;
      }

      return compressedStream.ToArray();
    }

    public static byte[] Decompress( byte[] buffer )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      return LZMACompressedStream.Decompress( buffer, 0, buffer.Length );
    }

    public static byte[] Decompress( byte[] buffer, int offset, int count )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter cannot be less than zero." );

      if( count < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );

      if( count > ( buffer.Length - offset ) )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

      using( MemoryStream compressedStream = new MemoryStream( buffer, offset, count ) )
      {
        using( MemoryStream decompressedStream = new MemoryStream() )
        {
          using( LZMACompressedStream stream = new LZMACompressedStream( compressedStream ) ) //a valid Compress key is required to execute this line
          {
            byte[] temporaryBuffer = new byte[ 64 * 1024 ];
            int read = 0;

            // The loop ends when the body returns zero bytes.
            while( ( read = stream.Read( temporaryBuffer, 0, temporaryBuffer.Length ) ) > 0 )
            {
              decompressedStream.Write( temporaryBuffer, 0, read );
            }
          }
          return decompressedStream.ToArray();
        }
      }
    }

    protected override Stream ReadHeader( Stream stream )
    {
      byte[] data = new byte[ 13 ];

      // The private Read helper keeps reading until 5 bytes have arrived or the stream ends. Zero
      // bytes means empty input, and the stream is then returned unchanged as the body, so reads
      // yield nothing.
      int bytesRead = this.Read( stream, data, 0, 5 );

      if( bytesRead > 0 ) //not an Empty stream
      {
        if( bytesRead < 5 )
          throw new IOException( "There is not enough data in the stream to read a proper LZMA header." );

        ManagedLZMADecompressor decompressor = new ManagedLZMADecompressor( -1, -1, LZMAHeaderType.LZMAHeaderLZHAM );
        decompressor.SetLZMAProperties( data );

        // The size goes into bytes 5 to 12 of the same buffer, after the properties.
        bytesRead = this.Read( stream, data, 5, 8 );
        if( bytesRead < 8 )
          throw new IOException( "There is not enough data in the stream to read a proper LZMA header." );
        // The size is read as a signed 64-bit value. Streams written by WriteHeader carry -1 here.
        decompressor.UncompressedSize = BitConverter.ToInt64( data, 5 );

        CompressedStream compressedStream = new CompressedStream( stream, decompressor );
        compressedStream.Transient = true;

        return compressedStream;
      }

      return stream;
    }

    protected override Stream WriteHeader( Stream stream )
    {
      // The size field is written as -1 below, so the end marker is what marks the end of the
      // data.
      m_options.UseEndOfStreamMarker = true;
      byte[] output = null;

      ManagedLZMACompressor compressor = new ManagedLZMACompressor( m_options, LZMAHeaderType.LZMAHeaderLZHAM );
      compressor.Compress( null, 0, 0, false, ref output );

      compressor.WriteLZMAProperties( stream );

      long uncompressedSize = -1;
      byte[] sizeData = BitConverter.GetBytes( uncompressedSize );
      stream.Write( sizeData, 0, sizeData.Length );

      CompressedStream compressedStream = new CompressedStream( stream, compressor );
      compressedStream.Transient = true;

      return compressedStream;
    }

    protected override void ReadFooter( Stream stream )
    {
      //No footer
    }

    protected override void WriteFooter( Stream stream )
    {
      //No footer
    }

    /// <summary>
    /// Unlike Stream.Read, this keeps reading until length bytes are in data or the stream ends,
    /// and returns the count actually read. For example, chunks of 3 and 2 bytes together fill a
    /// length of 5.
    /// </summary>
    private int Read( Stream stream, byte[] data, int offset, int length )
    {
      int totalBytesRead = 0;
      while( totalBytesRead < length )
      {
        int bytesRead = stream.Read( data, offset, length - totalBytesRead );

        if( bytesRead <= 0 )
          return totalBytesRead;

        offset += bytesRead;
        totalBytesRead += bytesRead;
      }

      return totalBytesRead;
    }
  }
}
