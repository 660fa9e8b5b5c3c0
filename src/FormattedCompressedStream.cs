/*
 * Base for streams that wrap a compressed body in a format-specific header and footer. The
 * constructor wraps the caller's stream in a header/footer stream. On the first Read or Write,
 * CheckReadHeader or CheckWriteHeader asks the subclass to parse or emit the header, and the
 * stream the subclass returns becomes the body that carries all later data. A Read that returns
 * zero bytes triggers ReadFooter, and Dispose closes the body and then writes the footer if
 * anything was written. An instance works in one direction only: after it has read it refuses to
 * write, and the other way round.
 */
using System;
using System.IO;

namespace Xceed.Compression.Formats
{
  public abstract class FormattedCompressedStream : Stream
  {
    private bool m_disposed = false;
    /// <summary>
    /// Wraps the caller's stream. It is handed to every subclass hook, so header and footer bytes
    /// pass through it directly rather than through the body.
    /// </summary>
    private Xceed.Utils.Streams.HeaderFooterStream m_headerFooterStream = null;
    /// <summary>
    /// Body stream returned by ReadHeader or WriteHeader; it stays null until the first Read or
    /// Write, so the properties fall back to m_headerFooterStream until then.
    /// </summary>
    private Stream m_innerStream = null;
    /// <summary>
    /// Both flags start true. The first Read clears m_firstRead and the first Write clears
    /// m_firstWrite, which fixes the direction for the rest of the instance's life.
    /// </summary>
    private bool m_firstRead = true;
    private bool m_firstWrite = true;

    #region abstract protected methods
    
    /// <summary>
    /// Both hooks receive the header/footer stream and must return the stream that carries the
    /// body; a null return makes the Check*Header methods throw NullReferenceException.
    /// </summary>
    protected abstract Stream ReadHeader( Stream stream );
    protected abstract Stream WriteHeader( Stream stream );

    /// <summary>
    /// ReadFooter runs each time the body reports end of data. WriteFooter runs only once, during
    /// Dispose, after the body has been closed and only if a Write happened.
    /// </summary>
    protected abstract void ReadFooter( Stream stream );
    protected abstract void WriteFooter( Stream stream );

    #endregion abstract protected methods

    #region properties

    /// <summary>
    /// The capability properties below answer from the wrapped stream before the first Read or
    /// Write, and from the body stream after it.
    /// </summary>
    public override bool CanRead
    {
      get
      {
        this.CheckIfDisposed();

        if( m_innerStream != null )
          return m_innerStream.CanRead;

        return m_headerFooterStream.CanRead;
      }
    }

    public override bool CanSeek
    {
      get
      {
        this.CheckIfDisposed();

        if( m_innerStream != null )
          return m_innerStream.CanSeek;

        return m_headerFooterStream.CanSeek;
      }
    }

    public override bool CanWrite
    {
      get
      {
        this.CheckIfDisposed();

        if( m_innerStream != null )
          return m_innerStream.CanWrite;

        return m_headerFooterStream.CanWrite;
      }
    }

    public override long Length
    {
      get
      {
        this.CheckIfDisposed();

        if( m_innerStream != null )
          return m_innerStream.Length;

        return m_headerFooterStream.Length;
      }
    }

    public override long Position
    {
      get
      {
        this.CheckIfDisposed();

        if( m_innerStream != null )
          return m_innerStream.Position;

        return m_headerFooterStream.Position;
      }
      set
      {
        this.CheckIfDisposed();
        m_innerStream.Position = value;
      }
    }

    public bool Transient
    {
      get
      {
        this.CheckIfDisposed();
        return m_headerFooterStream.Transient;
      }
      set
      {
        this.CheckIfDisposed();
        m_headerFooterStream.Transient = value;
      }
    }

    #endregion properties

    #region public methods

    public override void Flush()
    {
      this.CheckIfDisposed();

      if( m_innerStream != null )
        m_innerStream.Flush();
    }

    /// <summary>
    /// Before the body stream exists there is nothing to seek, so 0 is returned and the wrapped
    /// stream is not touched.
    /// </summary>
    public override long Seek( long offset, SeekOrigin origin )
    {
      this.CheckIfDisposed();

      if( m_innerStream != null )
        return m_innerStream.Seek( offset, origin );

      return 0;
    }

    public override void SetLength( long value )
    {
      this.CheckIfDisposed();

      if( m_innerStream != null )
        m_innerStream.SetLength( value );
    }

    /// <summary>
    /// The header is parsed lazily here, so the subclass sees the wrapped stream before any body
    /// bytes. A zero-byte result from the body is taken as the end of data and triggers the footer
    /// check before 0 is returned.
    /// </summary>
    public override int Read( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();
      this.CheckReadHeader();

      int bytesRead = m_innerStream.Read( buffer, offset, count );

      if( bytesRead == 0 )
        this.ReadFooter( m_headerFooterStream );

      return bytesRead;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();
      this.CheckWriteHeader();

      m_innerStream.Write( buffer, offset, count );
    }

    #endregion

    #region internal methods

    internal Stream InnerStream
    {
      get
      {
        return m_innerStream;
      }
    }

    /// <summary>
    /// Reports the footer size that a subclass set through SetReservedFooter.
    /// </summary>
    internal int FooterSize
    {
      get
      {
        return m_headerFooterStream.ReservedFooter;
      }
    }

    internal void SetReservedFooter( int reservedFooterSize )
    {
      m_headerFooterStream.ReservedFooter = reservedFooterSize;
    }

    internal int GetFooter( byte[] buffer, int index )
    {
      return m_headerFooterStream.GetFooter( buffer, index );
    }

    /// <summary>
    /// Checks the direction first, then runs ReadHeader exactly once; later calls only check that a
    /// body stream exists. m_firstRead is cleared before ReadHeader runs, so a header that throws
    /// is not parsed again, and every later Read throws NullReferenceException.
    /// </summary>
    internal void CheckReadHeader()
    {
      if( !m_firstWrite )
        throw new InvalidOperationException( "An attempt was made to both read and write on a FormattedCompressedStream." );

      if( m_firstRead )
      {
        m_firstRead = false;
        m_innerStream = this.ReadHeader( m_headerFooterStream );
      }

      if( m_innerStream == null )
        throw new NullReferenceException( "The compressed stream was not provided by the formatted stream." );
    }

    /// <summary>
    /// Same as CheckReadHeader, for the writing side.
    /// </summary>
    internal void CheckWriteHeader()
    {
      if( !m_firstRead )
        throw new InvalidOperationException( "An attempt was made to both read and write on a FormattedCompressedStream." );

      if( m_firstWrite )
      {
        m_firstWrite = false;
        m_innerStream = this.WriteHeader( m_headerFooterStream );
      }

      if( m_innerStream == null )
        throw new NullReferenceException( "The compressed stream was not provided by the formatted stream." );
    }

    #endregion internal methods

    #region dispose pattern

    /// <summary>
    /// Internal, so only subclasses in this assembly can build the wrapper around the caller's
    /// stream.
    /// </summary>
    internal FormattedCompressedStream( Stream inner )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );

      m_headerFooterStream = new Xceed.Utils.Streams.HeaderFooterStream( inner );
    }

    ~FormattedCompressedStream()
    {
      this.Dispose( false );
    }

    /// <summary>
    /// The body is closed first so it is complete before the footer is appended after it. The
    /// footer is written only when a Write happened, because m_firstWrite is then false. A second
    /// call does nothing because m_disposed is set.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( !m_disposed )
      {
        if( disposing )
        {
          try
          {
            if( m_innerStream != null )
              m_innerStream.Close();

            if( !m_firstWrite )
              this.WriteFooter( m_headerFooterStream );
          }
          finally
          {
            // Runs even if closing the body or WriteFooter throws, so the wrapped stream is always
            // released.
            m_headerFooterStream.Close();
          }
        }

        // On the finalizer path (disposing false) nothing is closed; only the references are
        // dropped and the instance is marked disposed.
        m_innerStream = null;
        m_headerFooterStream = null;

        m_disposed = true;
      }
    }

    #endregion dispose pattern	

    #region private methods

    /// <summary>
    /// Called at the start of every public property and method, so any use after Dispose throws
    /// ObjectDisposedException.
    /// </summary>
    private void CheckIfDisposed()
    {
      if( m_disposed )
        throw new ObjectDisposedException( "FormattedCompressedStream", "Cannot access a stream once it has been closed." );
    }

    #endregion
  }
}
