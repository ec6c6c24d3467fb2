using System;
using System.IO;
using System.Collections;

/// <summary>
/// MPEG-2 video elementary stream. A cycle is one GOP: the sequence and GOP header blocks and the
/// pictures after them. Times are cycles of 1/17640000 s.
/// </summary>
class VideoES : IEsStream
{
  // frame duration by frame_rate_code 1-8 (23.976, 24, 25, 29.97, 30, 50, 59.94, 60 Hz)
  static long[] frameCyclesTable = { 0, 735735, 735000, 705600, 588588, 588000, 352800, 294294, 294000 } ;

  class Block
  {
    public byte[] Buffer ;
    public TimeStamp PTS ;

    public Block( byte[] buffer, int length, TimeStamp pts )
    {
      Buffer = new byte[ length ] ;
      Array.Copy( buffer, Buffer, length ) ;
      PTS = pts ;
    }

    // the byte after 00 00 01: 0x00 picture, 0xb3 sequence header, 0xb8 GOP header
    public int StartCode { get { return Buffer[3] ; } }
    public int PictureCodingType { get { return ( Buffer[5] >> 3 ) & 7 ; } }
    public int TemporalReference
    {
      get { return Buffer[4] << 2 | Buffer[5] >> 6 ; }
      set
      {
        Buffer[4] = (byte)( value >> 2 ) ;
        Buffer[5] = (byte)( ( Buffer[5] & 0x3f ) | ( value & 3 ) << 6 ) ;
      }
    }
  }

  private IPesStream pes ;
  private PacketList packetList ;
  private byte[] readBuffer = new byte[ 0x200000 ] ;
  private ArrayList blocks = new ArrayList() ;
  private Block nextBlock = null ;
  private byte[] lastSequenceHeader = null ;
  private bool isEnd = false ;
  private bool isResync = false ;
  private bool isFormatChange = false ;
  private int pictureCount = 0 ;
  private long frameCycles = 705600 ;
  private long startCycles = 0 ;
  private long endCycles = 0 ;
  private long sortDts = PSMuxer.FirstDts ;
  private long iddPos = 0 ;
  private long frameCount = 0 ;

  public VideoES( PacketList pl, Packet p, uint s, int pos )
  {
    packetList = pl ;
    pes = new VideoPES( pl, p, s, pos ) ;
  }

  public long StartCycles { get { return startCycles ; } }
  public long EndCycles { get { return endCycles ; } }
  public TimeStamp PTS { get { return new TimeStamp( startCycles ) ; } }
  public bool IsFormatChange { get { return isFormatChange ; } }

  // read one cycle; false at the end of the stream
  public bool Read()
  {
    if ( isEnd )
      return false ;

    blocks.Clear() ;
    pictureCount = 0 ;
    isFormatChange = false ;

    for (;;)
    {
      Block b = nextBlock ;
      nextBlock = null ;
      if ( b == null )
      {
        int length = pes.Read( readBuffer, 0 ) ;
        if ( length == 0 )
        {
          isEnd = true ;
          break ;
        }
        b = new Block( readBuffer, length, pes.GetPTS() ) ;
        // blocks before the first sequence header are dropped
        if ( length < 8 || lastSequenceHeader == null && b.StartCode != 0xb3 )
          continue ;
      }

      // a sequence or GOP header after a picture begins the next cycle
      if ( b.StartCode != 0x00 && pictureCount > 0 )
      {
        nextBlock = b ;
        break ;
      }
      if ( b.StartCode == 0xb3 )
      {
        for ( int a = 4 ; lastSequenceHeader != null && a < 8 ; a++ )
          if ( lastSequenceHeader[a] != b.Buffer[a] )
            isFormatChange = true ;
        lastSequenceHeader = b.Buffer ;
        int frameRateCode = b.Buffer[7] & 0x0f ;
        if ( frameRateCode >= 1 && frameRateCode <= 8 )
          frameCycles = frameCyclesTable[ frameRateCode ] ;
      }
      blocks.Add( b ) ;
      if ( b.StartCode == 0x00 )
        pictureCount++ ;
    }

    if ( pictureCount == 0 )
      return false ;

    // a PTS that comes with a header block belongs to the picture after it
    TimeStamp pts = null ;
    long cycleStart = 0 ;
    foreach ( Block b in blocks )
    {
      if ( b.PTS != null )
        pts = b.PTS ;
      if ( b.StartCode != 0x00 )
        continue ;
      if ( pts != null )
      {
        cycleStart = pts.Cycles - b.TemporalReference * frameCycles ;
        break ;
      }
    }

    isResync = pts != null && !new TimeStamp( cycleStart ).IsNearlyEqual( endCycles ) ;
    if ( isResync )
      startCycles = cycleStart ;
    else
      startCycles = endCycles ;
    endCycles = startCycles + pictureCount * frameCycles ;
    return true ;
  }

  private Block GopHeader
  {
    get
    {
      foreach ( Block b in blocks )
        if ( b.StartCode == 0xb8 )
          return b ;
      return null ;
    }
  }

  // drop the B pictures that refer to the picture before an open GOP
  public void RemoveTrailingBFrames()
  {
    Block gop = GopHeader ;
    if ( gop != null && ( gop.Buffer[7] & 0x40 ) != 0 )
      return ;

    int a = 0 ;
    while ( a < blocks.Count && ( ((Block)blocks[a]).StartCode != 0x00 || ((Block)blocks[a]).PictureCodingType != 1 ) )
      a++ ;
    int removed = 0 ;
    for ( a++ ; a < blocks.Count ; removed++ )
    {
      Block b = (Block)blocks[a] ;
      if ( b.StartCode != 0x00 || b.PictureCodingType != 3 )
        break ;
      blocks.RemoveAt( a ) ;
    }
    if ( removed == 0 )
      return ;

    foreach ( Block b in blocks )
      if ( b.StartCode == 0x00 )
        b.TemporalReference = ( b.TemporalReference - removed ) & 0x3ff ;
    if ( gop != null )
      gop.Buffer[7] |= 0x40 ;
    pictureCount -= removed ;
    startCycles += removed * frameCycles ;
  }

  // time_code: drop_frame 0, hours, minutes, marker, seconds, pictures
  private void SetTimeCode( Block gop )
  {
    long fps = ( TimeStamp.CyclesPerSecond + frameCycles / 2 ) / frameCycles ;
    long seconds = frameCount / fps ;
    long timeCode = ( seconds / 3600 % 24 ) << 19 | ( seconds / 60 % 60 ) << 13 | 1 << 12
                    | ( seconds % 60 ) << 6 | frameCount % fps ;
    gop.Buffer[4] = (byte)( timeCode >> 17 ) ;
    gop.Buffer[5] = (byte)( timeCode >> 9 ) ;
    gop.Buffer[6] = (byte)( timeCode >> 1 ) ;
    gop.Buffer[7] = (byte)( ( gop.Buffer[7] & 0x7f ) | ( timeCode & 1 ) << 7 ) ;
  }

  // one write per picture with the header blocks before it
  public void Write( ESSplitWriter s )
  {
    MemoryStream unit = new MemoryStream() ;
    int decodePos = 0 ;
    foreach ( Block b in blocks )
    {
      if ( b.StartCode == 0xb8 && packetList.Record.IsRewriteGopTimeCodes )
        SetTimeCode( b ) ;
      unit.Write( b.Buffer, 0, b.Buffer.Length ) ;
      if ( b.StartCode != 0x00 )
        continue ;

      s.IddWriter.Write( iddPos ) ;
      s.IddWriter.Write( (byte)b.PictureCodingType ) ;
      s.Write( unit.GetBuffer(), 0, (int)unit.Length, sortDts, ( b.TemporalReference + 1 - decodePos ) * frameCycles, b.PictureCodingType == 2 ) ;

      iddPos += unit.Length ;
      sortDts += frameCycles ;
      frameCount++ ;
      decodePos++ ;
      unit.SetLength( 0 ) ;
    }
  }

  public void WriteIddLast( ESSplitWriter s )
  {
    s.IddWriter.Write( iddPos ) ;
  }

  public void Split()
  {
    sortDts = PSMuxer.FirstDts ;
    iddPos = 0L ;
    frameCount = 0 ;
  }

  // put the pts and the picture types of the last cycle to the IDD file
  public void Write( BinaryWriter bw )
  {
    if ( isResync )
    {
      bw.Write( AudioES.PtsIndicatorHash ) ;
      bw.Write( startCycles ) ;
    }
    foreach ( Block b in blocks )
      if ( b.StartCode == 0x00 )
        bw.Write( b.PictureCodingType ) ;
  }
}
