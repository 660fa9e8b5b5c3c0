/*
 * Holds the gzip header fields that a caller sets before compressing or reads after decompressing.
 * Every setter refuses changes once Lock has been called, which GZipCompressedStream does as soon
 * as it reads or writes the header. The extra field, file name and comment are never null: null
 * input becomes an empty array or string, which WriteHeader treats as absent.
 */
using System;

namespace Xceed.Compression.Formats
{
  public class GZipHeader
  {
    private bool m_isTextFile = false;
    private bool m_hasHeaderChecksum = false;
    private bool m_lock = false;
    /// <summary>
    /// Defaults to the time of construction. gzip stores whole seconds since the Unix epoch, so any
    /// fraction of a second is dropped when the header is written.
    /// </summary>
    private DateTime m_lastWriteDateTime = DateTime.Now;
    private byte[] m_extraHeader = new byte[ 0 ];
    private string m_fileName = String.Empty;
    private string m_comment = String.Empty;

    public GZipHeader()
    {
    }

    /// <summary>
    /// A null extraHeader, fileName or comment keeps the empty default. The array is stored as
    /// given, not copied.
    /// </summary>
    public GZipHeader( bool isTextFile, bool hasHeaderChecksum, DateTime lastWriteDateTime, byte[] extraHeader, string fileName, string comment )
    {
      m_isTextFile = isTextFile;
      m_hasHeaderChecksum = hasHeaderChecksum;
      m_lastWriteDateTime = lastWriteDateTime;

      if( extraHeader != null )
        m_extraHeader = extraHeader;

      if( fileName != null )
        m_fileName = fileName;

      if( comment != null )
        m_comment = comment;
    }

    /// <summary>
    /// Builds a new, unlocked header with the template's values, even if the template is locked;
    /// the extra-field array is shared with the template.
    /// </summary>
    public GZipHeader( GZipHeader template )
      : this( template.IsTextFile, template.HasHeaderChecksum, template.LastWriteDateTime, template.ExtraHeader, template.FileName, template.Comment )
    {
    }

    #region public properties

    public bool IsTextFile
    {
      get
      {
        return m_isTextFile;
      }
      set
      {
        this.CheckIfLocked();
        m_isTextFile = value;
      }
    }

    public bool HasHeaderChecksum
    {
      get
      {
        return m_hasHeaderChecksum;
      }
      set
      {
        this.CheckIfLocked();
        m_hasHeaderChecksum = value;
      }
    }

    public DateTime LastWriteDateTime
    {
      get
      {
        return m_lastWriteDateTime;
      }
      set
      {
        this.CheckIfLocked();
        m_lastWriteDateTime = value;
      }
    }

    public byte[] ExtraHeader
    {
      get
      {
        return m_extraHeader;
      }
      set
      {
        this.CheckIfLocked();

        if( value == null )
        {
          m_extraHeader = new byte[ 0 ];
          return;
        }


        m_extraHeader = value;
      }
    }

    public string FileName
    {
      get
      {
        return m_fileName;
      }
      set
      {
        this.CheckIfLocked();

        if( value == null )
        {
          m_fileName = String.Empty;
          return;
        }

        m_fileName = value;
      }
    }

    public string Comment
    {
      get
      {
        return m_comment;
      }
      set
      {
        this.CheckIfLocked();

        if( value == null )
        {
          m_comment = String.Empty;
          return;
        }

        m_comment = value;
      }
    }

    #endregion public properties

    #region internal methods

    /// <summary>
    /// The lock is one-way; nothing unlocks it.
    /// </summary>
    internal void Lock()
    {
      m_lock = true;
    }

    #endregion internal methods

    #region private methods

    private void CheckIfLocked()
    {
      if( m_lock )
        throw new InvalidOperationException( "An attempt was made to modify the header. Once data is written to the GZipCompressedStream, the header cannot be modified." );
    }

    #endregion private methods
  }
}
