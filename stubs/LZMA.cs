// Stand-in for the Xceed.Compression.LZMA library, which can't be had: the work is handed on to
// SharpCompress's LzmaStream.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace Xceed.Compression.LZMA
{
  public enum LZMAHeaderType
  {
    LZMAHeaderLZHAM
  }

  public class LZMAOptions
  {
    public bool UseEndOfStreamMarker { get; set; }
  }

  public class ManagedLZMACompressor
  {
    private MemoryStream m_output = new MemoryStream();
    private LzmaStream m_encoder = null;

    public ManagedLZMACompressor( LZMAOptions options, LZMAHeaderType headerType )
    {
      m_encoder = new LzmaStream( new LzmaEncoderProperties( options.UseEndOfStreamMarker ), false, m_output );
    }

    /// <summary>
    /// Compresses count bytes, and with final set ends the data. Returns how many compressed bytes
    /// it put into output.
    /// </summary>
    public int Compress( byte[] buffer, int offset, int count, bool final, ref byte[] output )
    {
      if( count > 0 )
        m_encoder.Write( buffer, offset, count );

      if( final )
        m_encoder.Close();

      output = m_output.ToArray();
      m_output.SetLength( 0 );

      return output.Length;
    }

    public void WriteLZMAProperties( Stream stream )
    {
      stream.Write( m_encoder.Properties, 0, 5 );
    }
  }

  public class ManagedLZMADecompressor
  {
    private byte[] m_properties = null;

    public ManagedLZMADecompressor( int inputBufferSize, int outputBufferSize, LZMAHeaderType headerType )
    {
    }

    /// <summary>
    /// -1 when unknown: the end marker then ends the data.
    /// </summary>
    public long UncompressedSize { get; set; } = -1;

    public void SetLZMAProperties( byte[] properties )
    {
      m_properties = new byte[ 5 ];
      Array.Copy( properties, m_properties, 5 );
    }

    internal Stream CreateReader( Stream compressed )
    {
      return new LzmaStream( m_properties, compressed, -1, this.UncompressedSize );
    }
  }
}
