using System;
using System.ComponentModel;
using System.IO;
using Xceed.Compression.Formats;

// Usage: dotnet run --project example -- KEY FILE
// Writes FILE.gz and FILE.lzma, reads both back and tells whether the data matched.
try
{
  // A refused key throws LicenseException; it is reported and the run ends with exit code 1.
  Licenser.LicenseKey = args[ 0 ];
}
catch( LicenseException exception )
{
  Console.WriteLine( exception.Message );
  return 1;
}

string path = args[ 1 ];
byte[] data = File.ReadAllBytes( path );

// Each using block disposes its stream before the files are read back below.
using( GZipCompressedStream gzip = new GZipCompressedStream( File.Create( path + ".gz" ),
  new GZipHeader { FileName = Path.GetFileName( path ) }, Xceed.Compression.CompressionLevel.Highest ) )
  gzip.Write( data, 0, data.Length );

using( LZMACompressedStream lzma = new LZMACompressedStream( File.Create( path + ".lzma" ) ) )
  lzma.Write( data, 0, data.Length );

byte[] fromGZip = GZipCompressedStream.Decompress( File.ReadAllBytes( path + ".gz" ) );
byte[] fromLZMA = LZMACompressedStream.Decompress( File.ReadAllBytes( path + ".lzma" ) );

// SequenceEqual compares the bytes; Equals on the arrays would compare references.
Console.WriteLine( path + ".gz: " + new FileInfo( path + ".gz" ).Length + " bytes, matched: " + fromGZip.AsSpan().SequenceEqual( data ) );
Console.WriteLine( path + ".lzma: " + new FileInfo( path + ".lzma" ).Length + " bytes, matched: " + fromLZMA.AsSpan().SequenceEqual( data ) );
return 0;
