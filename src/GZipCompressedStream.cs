/*
 * Implements the gzip container on top of the base class. ReadHeader parses the ten-byte fixed
 * header and the optional extra field, file name, comment and header CRC into a GZipHeader, and
 * WriteHeader emits the same layout from one. Both hooks lock the header and return a CRC-32
 * ChecksumStream layered over a Deflate CompressedStream; because the checksum stream is
 * outermost, it sees the caller's uncompressed bytes. The Read and Write overrides count those
 * bytes in m_uncompressedSize, and the footer stores or checks that count together with the CRC.
 * Static Compress and Decompress helpers run a whole buffer through an instance in memory.
 */
using System;
using System.IO;
using System.Text;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Streams;

namespace Xceed.Compression.Formats
{
  public class GZipCompressedStream : FormattedCompressedStream
  {
    /// <summary>
    /// Bits of the flags byte (header byte 3). ReadHeader tests them and WriteHeader sets them.
    /// </summary>
    private const byte IsTextFileBit = 0x01;
    private const byte HasHeaderChecksumBit = 0x02;
    private const byte HasExtraHeaderBit = 0x04;
    private const byte HasFilenameBit = 0x08;
    private const byte HasCommentBit = 0x10;

    /// <summary>
    /// Total uncompressed bytes passed through Read or Write. Only its low 32 bits are stored in or
    /// compared with the footer.
    /// </summary>
    private long m_uncompressedSize = 0;
    /// <summary>
    /// Replaced by the caller's header in the three-argument constructor, and filled in by
    /// ReadHeader when reading.
    /// </summary>
    private GZipHeader m_gzipHeader = new GZipHeader();
    private CompressionLevel m_level = CompressionLevel.Highest;
    /// <summary>
    /// Passed to the CompressedStream that both header hooks create.
    /// </summary>
    private bool m_enforceFormatIntegrity = true;

    /// <summary>
    /// Whether this instance reads or writes, and when the header is handled, is decided by the
    /// first Read or Write.
    /// </summary>
    public GZipCompressedStream( Stream inner ) : base( inner )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );

      Licenser.VerifyLicense();
    }

    public GZipCompressedStream( Stream inner, CompressionLevel level ) : base( inner )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );

      if( !Enum.IsDefined( typeof( CompressionLevel ), level ) )
        throw new ArgumentException( "An attempt was made to use an unknown compression level.", "level" );

      Licenser.VerifyLicense();

      m_level = level;
    }

    /// <summary>
    /// Writes the header at once, so the caller's header is already locked when the constructor
    /// returns, and any later Read throws because the stream is now fixed to writing.
    /// </summary>
    public GZipCompressedStream( Stream inner, GZipHeader header, CompressionLevel level ) : base( inner )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );

      if( !inner.CanWrite )
        throw new ArgumentException( "The inner stream must be writable when using this constructor.", "inner" );

      if( header == null )
        throw new ArgumentNullException( "header" );

      if( !Enum.IsDefined( typeof( CompressionLevel ), level ) )
        throw new ArgumentException( "An attempt was made to use an unknown compression level.", "level" );

      Licenser.VerifyLicense();

      m_gzipHeader = header;
      m_level = level;

      this.CheckWriteHeader();
    }

    public GZipCompressedStream( Stream inner, CompressionLevel level, bool readHeader ) : this( inner, level, readHeader, true )
    {
    }

    /// <summary>
    /// With readHeader true the header is parsed here, so Header is filled before any data is read;
    /// otherwise parsing waits for the first Read.
    /// </summary>
    public GZipCompressedStream( Stream inner, CompressionLevel level, bool readHeader, bool enforceFormatIntegrity ) : base( inner )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );

      if( !Enum.IsDefined( typeof( CompressionLevel ), level ) )
        throw new ArgumentException( "An attempt was made to use an unknown compression level.", "level" );

      if( readHeader && !inner.CanRead )
        throw new ArgumentException( "An attempt was made to read the header while the inner stream was not readable.", "inner" );

      Licenser.VerifyLicense();

      m_level = level;
      m_enforceFormatIntegrity = enforceFormatIntegrity;

      if( readHeader )
        this.CheckReadHeader();
    }

    #region properties

    /// <summary>
    /// Returns the live object rather than a copy. Once the header has been read or written it is
    /// locked and its setters throw.
    /// </summary>
    public GZipHeader Header
    {
      get
      {
        return m_gzipHeader;
      }
    }

    #endregion header

    #region public methods

    static public byte[] Compress( byte[] buffer )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      return GZipCompressedStream.Compress( buffer, 0, buffer.Length, CompressionLevel.Highest );
    }

    static public byte[] Compress( byte[] buffer, CompressionLevel level )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      return GZipCompressedStream.Compress( buffer, 0, buffer.Length, level );
    }

    /// <summary>
    /// The checks allow offset + count up to buffer.Length. For example, a 10-byte buffer with
    /// offset 4 accepts a count from 0 to 6.
    /// </summary>
    static public byte[] Compress( byte[] buffer, int offset, int count, CompressionLevel level )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter cannot be less than zero." );

      if( count < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );

      if( count > ( buffer.Length - offset ) )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

      // Not disposed here because ToArray is needed after the gzip stream has been disposed;
      // MemoryStream.ToArray still returns the contents after the stream is closed.
      MemoryStream compressedStream = new MemoryStream();

      using( GZipCompressedStream stream = new GZipCompressedStream( compressedStream, level ) ) //a valid Compress key is required to execute this line
      {
        // The first Write emits the header. Leaving the using block then closes the Deflate body
        // and appends the 8-byte footer.
        stream.Write( buffer, offset, count );
        stream.Transient = true;
      }

      return compressedStream.ToArray();
    }

    static public byte[] Decompress( byte[] buffer )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      return GZipCompressedStream.Decompress( buffer, 0, buffer.Length );
    }

    static public byte[] Decompress( byte[] buffer, int offset, int count )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter cannot be less than zero." );

      if( count < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );

      if( count > ( buffer.Length - offset ) )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

      // This MemoryStream constructor exposes the slice of the caller's array without copying it.
      using( MemoryStream compressedStream = new MemoryStream( buffer, offset, count ) )
      {
        using( MemoryStream decompressedStream = new MemoryStream() )
        {
          using( GZipCompressedStream stream = new GZipCompressedStream( compressedStream ) ) //a valid Compress key is required to execute this line
          {
            byte[] temporaryBuffer = new byte[ 32 * 1024 ];
            int read = 0;

            // The loop ends on the first zero-byte Read, which is also when the footer is
            // verified, so a CRC or size mismatch surfaces here as an IOException.
            while( ( read = stream.Read( temporaryBuffer, 0, temporaryBuffer.Length ) ) > 0 )
            {
              decompressedStream.Write( temporaryBuffer, 0, read );
            }
          }
          return decompressedStream.ToArray();
        }
      }
    }

    #endregion public methods

    #region Stream overrides

    /// <summary>
    /// The count is added after base.Read returns. At the final zero-byte call, which checks the
    /// footer, m_uncompressedSize already holds the full total of the earlier reads.
    /// </summary>
    public override int Read( byte[] buffer, int offset, int count )
    {
      int numberOfBytesRead = base.Read( buffer, offset, count );

      m_uncompressedSize += numberOfBytesRead;

      return numberOfBytesRead;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      base.Write( buffer, offset, count );

      m_uncompressedSize += count;
    }

    #endregion

    #region overrided methods

    /// <summary>
    /// The BinaryReader reads through a TransientStream over the header/footer stream and is closed
    /// in the finally block once the header has been parsed, whether or not parsing succeeds.
    /// </summary>
    protected override Stream ReadHeader( Stream stream )
    {
      byte[] headerbytes = null;
      bool hasExtraHeader = false;
      bool hasFilename = false;
      bool hasComment = false;
      int crc32 = 0;
      TransientStream transientStream = new TransientStream( stream );
      BinaryReader binaryReader = new BinaryReader( transientStream );

      try
      {
        // ReadBytes returns fewer than the requested bytes only at end of stream. No bytes means
        // empty input, which yields an empty body stream; 1 to 9 bytes means the header is cut
        // short.
        headerbytes = binaryReader.ReadBytes( 10 );

        //Empty stream
        if( headerbytes == null || headerbytes.Length == 0 )
          return new TransientStream( stream );

        if( headerbytes.Length != 10 )
          throw new IOException( "There is not enough data in the stream." );

        // Sets an 8-byte footer (CRC-32, then size) that ReadFooter later fetches through
        // GetFooter. Empty input has already returned above, so no footer size is set for it.
        this.SetReservedFooter( 8 );

        //First 2 bytes should be 31 and 139
        if( ( headerbytes[ 0 ] != 31 ) || ( headerbytes[ 1 ] != 139 ) )
          throw new IOException( "The compressed data contains an invalid header signature." );

        //Only 8 (Deflate) is supported
        if( headerbytes[ 2 ] != 8 )
          throw new NotSupportedException( "An attempt was made to use an unsupported compression method. Only Deflate is supported by the GZipCompressedStream." );

        m_gzipHeader.IsTextFile = ( ( headerbytes[ 3 ] & IsTextFileBit ) != 0 );
        m_gzipHeader.HasHeaderChecksum = ( ( headerbytes[ 3 ] & HasHeaderChecksumBit ) != 0 );
        hasExtraHeader = ( ( headerbytes[ 3 ] & HasExtraHeaderBit ) != 0 );
        hasFilename = ( ( headerbytes[ 3 ] & HasFilenameBit ) != 0 );
        hasComment = ( ( headerbytes[ 3 ] & HasCommentBit ) != 0 );

        // Bytes 4 to 7 hold the modification time as seconds since the Unix epoch. Each second is
        // 10,000,000 file-time ticks plus the epoch offset, so a stored 60 becomes 600,000,000 +
        // 116444736000000000.
        UInt32 lastWriteUnixTime = BitConverter.ToUInt32( headerbytes, 4 );
        long lastWriteFileTime = ( lastWriteUnixTime * 10000000L ) + 116444736000000000; // File times use an epoch of 1/1/1601 but gzip uses 1/1/1970
        m_gzipHeader.LastWriteDateTime = DateTime.FromFileTime( lastWriteFileTime ).ToLocalTime();

        // The header CRC is accumulated over every header byte read, in order: the ten fixed
        // bytes, the extra-field length and data, and the name and comment including their zero
        // terminators.
        if( m_gzipHeader.HasHeaderChecksum )
          crc32 = ChecksumStream.CalculateCrc32( headerbytes, 0, headerbytes.Length, crc32 );

        m_gzipHeader.ExtraHeader = null;
        if( hasExtraHeader )
        {
          //length of the extra data in the header
          UInt16 extraHeaderSize = binaryReader.ReadUInt16();

          // A zero-length extra field leaves ExtraHeader null.
          if( extraHeaderSize > 0 )
            m_gzipHeader.ExtraHeader = binaryReader.ReadBytes( extraHeaderSize );

          if( m_gzipHeader.HasHeaderChecksum )
          {
            // The length is converted back to bytes so that the same two bytes read from the
            // stream are fed into the CRC.
            byte[] extraHeaderSizeData = BitConverter.GetBytes( extraHeaderSize );
            crc32 = ChecksumStream.CalculateCrc32( extraHeaderSizeData, 0, extraHeaderSizeData.Length, crc32 );

            if( extraHeaderSize > 0 )
              crc32 = ChecksumStream.CalculateCrc32( m_gzipHeader.ExtraHeader, 0, extraHeaderSize, crc32 );
          }
        }

        m_gzipHeader.FileName = String.Empty;
        if( hasFilename )
        {
          using( MemoryStream memoryStream = new MemoryStream() )
          {
            byte data = 0;

            // Reads up to the zero terminator. BinaryReader.ReadByte throws EndOfStreamException
            // if the stream ends first.
            while( ( data = binaryReader.ReadByte() ) != 0x00 )
            {
              memoryStream.WriteByte( data );
            }

            byte[] bytes = memoryStream.ToArray();
            // The extra zero byte at the end lets the CRC include the terminator, which the loop
            // consumed but did not store.
            byte[] bytesWithTerminatingByte = new byte[ bytes.Length + 1 ];
            bytes.CopyTo( bytesWithTerminatingByte, 0 );

            if( m_gzipHeader.HasHeaderChecksum )
              crc32 = ChecksumStream.CalculateCrc32( bytesWithTerminatingByte, 0, bytesWithTerminatingByte.Length, crc32 );

            //no BOM
            m_gzipHeader.FileName = Encoding.Default.GetString( bytes, 0, bytes.Length );
          }
        }

        m_gzipHeader.Comment = String.Empty;
        if( hasComment )
        {
          using( MemoryStream memoryStream = new MemoryStream() )
          {
            byte data = 0;

            // Same terminator handling as the file name above.
            while( ( data = binaryReader.ReadByte() ) != 0x00 )
            {
              memoryStream.WriteByte( data );
            }

            byte[] bytes = memoryStream.ToArray();
            byte[] bytesWithTerminatingByte = new byte[ bytes.Length + 1 ];
            bytes.CopyTo( bytesWithTerminatingByte, 0 );

            if( m_gzipHeader.HasHeaderChecksum )
              crc32 = ChecksumStream.CalculateCrc32( bytesWithTerminatingByte, 0, bytesWithTerminatingByte.Length, crc32 );

            //no BOM
            m_gzipHeader.Comment = Encoding.Default.GetString( bytes, 0, bytes.Length );
          }
        }

        // Only the low 16 bits of the running CRC-32 are stored in the header. If they do not
        // match, a second value is also accepted: the high and low halves XORed, e.g. for a CRC of
        // 0x12345678 it takes 0x5678 first, then 0x1234 ^ 0x5678 = 0x444C.
        if( m_gzipHeader.HasHeaderChecksum )
        {
          ushort calculatedHeaderCrc = (ushort)( crc32 & 0xffff );
          ushort readHeaderCrc = binaryReader.ReadUInt16();

          if( readHeaderCrc != calculatedHeaderCrc )
          {
            ushort checksum = (ushort)( ( (uint)crc32 >> 16 ) ^ (uint)( crc32 & 0xffff ) );

            if( readHeaderCrc != checksum )
              throw new IOException( "The compressed data contains an invalid header checksum." );
          }
        }
      }
      finally
      {
        binaryReader.Close();
      }

      // From here on the header is read-only for callers.
      m_gzipHeader.Lock();

      // The body is Deflate data read from the header/footer stream, wrapped in a CRC-32
      // ChecksumStream whose running value ReadFooter compares with the stored one.
      CompressedStream innerStream = new CompressedStream( stream, CompressionMethod.Deflated, (CompressionLevel)( (int)m_level + 128 ), m_enforceFormatIntegrity );
      innerStream.Transient = true;

      return new ChecksumStream( innerStream, ChecksumType.CRC32 );
    }

    /// <summary>
    /// Builds the layout that ReadHeader parses, setting flag bits only for fields that are
    /// present. An empty extra field, name or comment is left out entirely.
    /// </summary>
    protected override Stream WriteHeader( Stream stream )
    {
      byte[] headerbytes = new byte[ 10 ];
      bool hasExtraHeader = false;
      bool hasFilename = false;
      bool hasComment = false;
      int crc32 = 0;
      TransientStream transientStream = new TransientStream( stream );
      BinaryWriter binaryWriter = new BinaryWriter( transientStream );

      try
      {
        //First 2 bytes should be 31 and 139
        headerbytes[ 0 ] = 31;
        headerbytes[ 1 ] = 139;
        //Only 8 (Deflate) is supported
        headerbytes[ 2 ] = 8;

        headerbytes[ 3 ] = 0;

        if( m_gzipHeader.IsTextFile )
          headerbytes[ 3 ] |= IsTextFileBit;

        if( m_gzipHeader.HasHeaderChecksum )
          headerbytes[ 3 ] |= HasHeaderChecksumBit;

        // ExtraHeader, FileName and Comment are never null here, because GZipHeader turns null
        // into an empty value.
        if( m_gzipHeader.ExtraHeader.Length > 0 )
        {
          hasExtraHeader = true;
          headerbytes[ 3 ] |= HasExtraHeaderBit;
        }

        if( m_gzipHeader.FileName.Length > 0 )
        {
          hasFilename = true;
          headerbytes[ 3 ] |= HasFilenameBit;
        }

        if( m_gzipHeader.Comment.Length > 0 )
        {
          hasComment = true;
          headerbytes[ 3 ] |= HasCommentBit;
        }

        // The time is converted to UTC before its file time is taken. For example, 90 seconds
        // after the Unix epoch has a file time of 116444736000000000 + 900,000,000, and the
        // subtraction and division below give 90.
        DateTime utcLastWrite = m_gzipHeader.LastWriteDateTime.ToUniversalTime();
        long lastWriteFileTime = utcLastWrite.ToFileTime();

        // File times use an epoch of 1/1/1601 but gzip uses 1/1/1970
        UInt32 lastWriteUnixTime = (UInt32)( ( lastWriteFileTime - 116444736000000000 ) / 10000000 );

        byte[] lastWriteUnixTimeData = BitConverter.GetBytes( lastWriteUnixTime );
        lastWriteUnixTimeData.CopyTo( headerbytes, 4 );

        //no extra flags
        headerbytes[ 8 ] = 0;

        //Unknown OS (255) It's not OS dependent
        headerbytes[ 9 ] = 255;

        // The fixed part goes out first, and the optional fields follow in the fixed gzip order so
        // that ReadHeader can parse them back.
        binaryWriter.Write( headerbytes );

        if( m_gzipHeader.HasHeaderChecksum )
          crc32 = ChecksumStream.CalculateCrc32( headerbytes, 0, headerbytes.Length, crc32 );

        if( hasExtraHeader )
        {
          ushort extraHeaderSize = (ushort)m_gzipHeader.ExtraHeader.Length;

          if( m_gzipHeader.HasHeaderChecksum )
          {
            byte[] extraHeaderSizeData = BitConverter.GetBytes( extraHeaderSize );
            crc32 = ChecksumStream.CalculateCrc32( extraHeaderSizeData, 0, extraHeaderSizeData.Length, crc32 );

            crc32 = ChecksumStream.CalculateCrc32( m_gzipHeader.ExtraHeader, 0, extraHeaderSize, crc32 );
          }

          binaryWriter.Write( extraHeaderSize );
          binaryWriter.Write( m_gzipHeader.ExtraHeader );
        }

        if( hasFilename )
        {
          //no BOM
          byte[] fileBytes = Encoding.Default.GetBytes( m_gzipHeader.FileName );
          // The name is zero-terminated and the CRC includes the terminator, matching how
          // ReadHeader checks it.
          byte[] fileBytesWithTerminatingByte = new byte[ fileBytes.Length + 1 ];
          fileBytes.CopyTo( fileBytesWithTerminatingByte, 0 );

          if( m_gzipHeader.HasHeaderChecksum )
            crc32 = ChecksumStream.CalculateCrc32( fileBytesWithTerminatingByte, 0, fileBytesWithTerminatingByte.Length, crc32 );

          binaryWriter.Write( fileBytesWithTerminatingByte );
        }

        if( hasComment )
        {
          //no BOM
          byte[] commentBytes = Encoding.Default.GetBytes( m_gzipHeader.Comment );
          byte[] commentBytesWithTerminatingByte = new byte[ commentBytes.Length + 1 ];
          commentBytes.CopyTo( commentBytesWithTerminatingByte, 0 );

          if( m_gzipHeader.HasHeaderChecksum )
            crc32 = ChecksumStream.CalculateCrc32( commentBytesWithTerminatingByte, 0, commentBytesWithTerminatingByte.Length, crc32 );

          binaryWriter.Write( commentBytesWithTerminatingByte );
        }

        if( m_gzipHeader.HasHeaderChecksum )
        {
          // Only the low 16 bits of the CRC-32 are written, which is the value ReadHeader checks
          // first.
          ushort checksum = (ushort)( crc32 & 0xffff );
          binaryWriter.Write( checksum );
        }
      }
      finally
      {
        // The writer is closed in every case, so the header is pushed to the stream before the
        // body is created.
        binaryWriter.Close();
      }

      m_gzipHeader.Lock();

      // This is the same body construction as in ReadHeader, so either direction yields a
      // ChecksumStream over Deflate.
      CompressedStream innerStream = new CompressedStream( stream, CompressionMethod.Deflated, (CompressionLevel)( (int)m_level + 128 ), m_enforceFormatIntegrity );
      innerStream.Transient = true;

      return new ChecksumStream( innerStream, ChecksumType.CRC32 );
    }

    /// <summary>
    /// Runs on each zero-byte Read. It does nothing when no footer size was set, which is the case
    /// for empty input.
    /// </summary>
    protected override void ReadFooter( Stream stream )
    {
      if( this.FooterSize > 0 )
      {
        byte[] footerData = new byte[ 8 ];

        //read the footer which contains the checksum and uncompressed size of the data
        this.GetFooter( footerData, 0 );

        // The first 4 bytes are the CRC-32 of the uncompressed data, compared with the running
        // checksum of the ChecksumStream that ReadHeader returned.
        UInt32 checksum = BitConverter.ToUInt32( footerData, 0 );

        ChecksumStream checksumStream = this.InnerStream as ChecksumStream;

        if( (int)checksum != checksumStream.Checksum )
          throw new IOException( "The calculated checksum differs from the stored checksum." );

        UInt32 uncompressedSize = BitConverter.ToUInt32( footerData, 4 ); //The size is stored on 32bit

        // Only the low 32 bits are compared, so 4 GiB plus 10 bytes of data matches a stored size
        // of 10.
        if( ( m_uncompressedSize & 0xFFFFFFFF ) != uncompressedSize )
          throw new IOException( "The calculated uncompressed size differs from the stored uncompressed size." );
      }
    }

    /// <summary>
    /// Called from Dispose after the body is closed. It writes directly to the header/footer stream
    /// after the compressed data: the CRC, then the size, 4 bytes each.
    /// </summary>
    protected override void WriteFooter( Stream stream )
    {
      ChecksumStream checksumStream = this.InnerStream as ChecksumStream;

      //write the footer which contains the checksum and uncompressed size of the data
      stream.Write( BitConverter.GetBytes( (uint)checksumStream.Checksum ), 0, 4 );
      stream.Write( BitConverter.GetBytes( (uint)( m_uncompressedSize & 0xFFFFFFFF ) ), 0, 4 ); //The size is stored on 32bit
    }

    #endregion
  }
}
