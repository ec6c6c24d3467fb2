/*
 * Turns demultiplexed packet streams into elementary-stream files with a byte index per stream.
 * StreamPacketList delivers packets from a Stream through double-buffered async reads, and
 * AVStream scans them for PES start codes until one stream id has been seen often enough, then
 * attaches a video, MP2 or AC3 parser. ESSync waits for a stream with data and uses it as the
 * primary stream. If that stream is video and every other stream syncs, WriteSynced cuts each
 * audio stream to the span of each video cycle and can split files on format changes. Otherwise
 * WriteUnsynced parses each stream on its own, or PESWriter copies raw packet payloads. Run flags,
 * log and error flags are shared through Record, and per-stream parser, writer and IsActive state
 * through each PacketList.
 */
using System;
using System.Threading;
using System.IO;

/// <summary>
/// Read appends bytes at offset and returns how many it added, or -1 when no more data will come;
/// GetPTS returns null when no new timestamp arrived since the last call.
/// </summary>
interface IPesStream
{
  int Read( byte[] buffer, int offset ) ;
  TimeStamp GetPTS() ;
}

/// <summary>
/// Contract that AVStream forwards to its parser; Read returns false once the underlying stream has
/// ended.
/// </summary>
interface IEsStream
{
  bool Read() ;
  void Write( BinaryWriter bw ) ;
  void Write( ESSplitWriter s ) ;
  void WriteIddLast( ESSplitWriter s ) ;
}

/// <summary>
/// Add opens one writer per stream, and the indexer returns them in the order Add was called, so
/// PESWriter can use writerList[a] for stream a.
/// </summary>
interface ISplitWriterList
{
  ISplitWriter Add( string baseFileName, PSPackList.Data dataType ) ;
  ISplitWriter this[ int streamNum ] { get ; }
  void Split() ;
  void Close() ;
  string LongestSplitFileNames { get ; }
}

/// <summary>
/// Parsed frames live in a 50-slot ring addressed by absolute positions modulo 50: absWritePos is
/// the next slot to parse, startAbsWritePos the first frame of the latest Read batch, and
/// absReadPos the cursor of the cycle-bounded Write.
/// </summary>
abstract class AudioES
{
  /// <summary>
  /// Written into the hash stream before a resync frame's cycle value; frame hashes are built by
  /// OR-ing shifted non-negative header fields, so they can't equal -1.
  /// </summary>
  public const int PtsIndicatorHash = -1 ;
  private TimeStamp lastPTS ; // timestamp from PES
  protected IPesStream pes ;
  /// <summary>
  /// Remainder carried from one cycle-bounded Write to the next: end of the requested span minus
  /// the cycles actually written.
  /// </summary>
  private long errorCycles = 0 ;
  protected PacketList packetList ;

  // list of parsed frames
  // concurrend buffer - one writer one reader

  // WRITER
  // add elements to the buffer from pes until pts matches

  // READER outside of this class
  // take control of the buffer

  // palnning
  // how many elements do we need ?
  // probably 50  because of a recheck in mediainfo after 50 frames
  protected AudioFrame[] frameList = null ;
  public bool IsFormatChange { get { return isFormatChange ; } }
  /// <summary>
  /// The Write overloads emit the range [startAbsWritePos, absWritePos), which is the batch parsed
  /// by the latest Read.
  /// </summary>
  private int startAbsWritePos = 1 ;

  /// <summary>
  /// Resets per-file output state so a new set of files starts its sort DTS at PSMuxer.FirstDts and
  /// its index at byte 0; called by the constructor and at every split in WriteSynced.
  /// </summary>
  public void Split() 
  { 
    errorCycles = 0 ;
    sortDts = PSMuxer.FirstDts ;
    iddPos = 0L ;
  }
  
  /// <summary>
  /// Both cursors start at 1 so LastFrame (slot absWritePos - 1, here slot 0) exists before any
  /// frame is parsed.
  /// </summary>
  private int absReadPos = 1 ;
  private int absWritePos = 1 ;
  private bool isFormatChange = false ;
  
  /// <summary>
  /// Only allocates the ring; each subclass constructor fills all 50 slots with its own frame type.
  /// </summary>
  protected AudioES( PacketList pl ) 
  {
    packetList = pl ;
    frameList = new AudioFrame[50] ;
    Split() ;
  }
  
  /// <summary>
  /// Used by WriteSynced after the first Read to find the latest audio start among all secondary
  /// streams.
  /// </summary>
  public long LastCycles { get { return LastFrame.PTS.Cycles ; } } 
  public int Length = 0 ;
  // put all internal pts to IDD file
  public void Write( BinaryWriter bw ) 
  {
    // Each frame of the batch adds its HashCode; a resync frame is preceded by the -1 marker and
    // its absolute PTS cycles, so a reader can restore timing from the hashes.
    for ( int a = startAbsWritePos ; a < absWritePos ; a++ )
    {
      AudioFrame af = frameList[ a % frameList.Length ] ;
      
      // add a PTS.Cycles block to the file
      if ( af.IsResync ) 
      {
        bw.Write( PtsIndicatorHash ) ;
        bw.Write( af.PTS.Cycles ) ;
      }
      
      bw.Write( af.HashCode) ;
    }
    return ;
  }
  
  public void WriteIddLast( ESSplitWriter s ) 
  {
    // Index entries hold each frame's start offset, so this last entry gives the end of the final
    // frame: two 768-byte frames give 0, 768 and a last entry of 1536.
    s.IddWriter.Write( iddPos ) ;
  }


  // write individual files
  // nothing fancy - 
  public void Write( ESSplitWriter s ) 
  {
    for ( int a = startAbsWritePos ; a < absWritePos ; a++ )
    {
      AudioFrame af = frameList[ a % frameList.Length ] ;

      // Frames get consecutive sort DTS values spaced by their durations rather than their own
      // PTS, so gaps in the input don't reach the output timing.
      af.Write( s, sortDts ) ;
      s.IddWriter.Write( iddPos ) ;
      
      iddPos += af.Length ;
      sortDts += af.Duration ;
    }
    return ;
  }

  /// <summary>
  /// Running output DTS shared by both Write overloads that take a writer; reset by Split.
  /// </summary>
  long sortDts = PSMuxer.FirstDts ;
  
  // returns an element at an absolute position in frameList
  private AudioFrame GetFrame( int absPos ) 
  {
    return frameList[ absPos % frameList.Length ] ;
  }
  
  /// <summary>
  /// Most recently parsed frame; after Read's loop this is the frame whose PTS decided the loop's
  /// exit.
  /// </summary>
  private AudioFrame LastFrame { get { return frameList[ ( absWritePos - 1 ) % frameList.Length ] ; } }

  // read until the first pts is found
  public bool Read() 
  {
    // AudioFrame.Read clears each new frame's PTS to 0, so with endCycles 0 the loop runs until a
    // PES timestamp has been applied to the batch.
    LastFrame.PTS.Cycles = 0 ;
    return Read( 0, 0 ) ;
  }

  // read until start and end are reached
  // return true if I'm at endCycles
  public bool Read( long startCycles, long endCycles ) 
  {
    
    // Starts a new batch at the current write position; on a fresh stream this is slot 1.
    startAbsWritePos = absWritePos ;
	isFormatChange = false ;

    // A frame parsed without a new PES timestamp keeps PTS 0, so the loop keeps parsing until a
    // timestamp arrives and puts the last frame past endCycles.
    while ( LastFrame.PTS.Cycles <= endCycles )
    {
      for (;;) 
      {
        // read one frame

        int readResult = GetFrame( absWritePos).Read( pes ) ;
        // Positive means the PES has no more data; the partly read batch is left as it is and the
        // caller treats the stream as ended.
        if ( readResult > 0 )
          return false ;

        if ( readResult == 0 )
        {
          break ;
        }
        else // ignore till next sync
        {
          
          // report a damaged stream
          if ( isPtsValid )
          {
            // The damage is logged and flagged only once per valid stretch; clearing isPtsValid
            // makes the next PES timestamp re-anchor the batch instead of being checked against
            // extrapolated times.
            packetList.Record.Log.Write( String.Format( "{0}: corrupt audio frame(s)\n", lastPTS.ToString( 176400L ) ) ) ;
            isPtsValid = false ;
            packetList.Record.IsStreamErrors = true ;
          }
          else absWritePos = startAbsWritePos ;
        }
        
      }
      
      
      // A frame whose FormatCode differs from the previous one marks a format change; it packs
      // mode, bitrate and sample rate, without the padding that only sets the frame length.
      if ( LastFrame.FormatCode != GetFrame( absWritePos).FormatCode && absWritePos != 0 ) 
         isFormatChange = true ;

      // look at the next pts
      absWritePos++ ;
      // A null timestamp means the PES didn't carry one with this data; the frame stays at PTS 0
      // and parsing continues.
      TimeStamp pts = pes.GetPTS() ;
      if ( pts == null )
        continue ;
    
      lastPTS = pts ;
      
      // rate pts
      if ( isPtsValid ) 
      {
        // calculate pts for all new entries
        for (int a = startAbsWritePos ; a < absWritePos ; a++)
          GetFrame(a).PTS.Cycles = GetFrame(a-1).PTS.Cycles + GetFrame(a-1 ).Duration ;
        
        // reset pts on resync
        if ( pts.IsNearlyEqual( LastFrame.PTS.Cycles ) == false )
        {
          LastFrame.IsResync = true ;
          LastFrame.PTS.Cycles = pts.Cycles ;
        }
      }
      
      // initialize pts
      else
      {
        // First anchoring: the last frame takes the PES timestamp and earlier frames are
        // back-computed; with PTS 2,000,000 and three 48kHz AC3 frames they get 871,040, 1,435,520
        // and 2,000,000.
        LastFrame.PTS.Cycles = pts.Cycles ;
        
        // rewind pts
        for (int a = absWritePos - 2 ; a >= startAbsWritePos ; a-- )
          GetFrame(a).PTS.Cycles = GetFrame(a+1).PTS.Cycles - GetFrame(a).Duration ;
        
        // Marking the batch's first frame resync makes the hash stream record its absolute cycles,
        // since earlier frames carry no usable timing.
        GetFrame(startAbsWritePos).IsResync = true ;
      }
      isPtsValid = true ;
    }
    
      return true  ;
  }
  
  /// <summary>
  /// True while frame timing is anchored to a PES timestamp; cleared on a damaged frame.
  /// </summary>
  bool isPtsValid = false ;
  private long iddPos = 0 ;
  // parse pes and fill buffer between start and End
  // if buffer is larger then end/begin - ignore cycles
  public void Write( ESSplitWriter s , long startCycles, long endCycles ) 
  {
    // if buffer to small
    // kick buffer back 
    if ( ( absWritePos - absReadPos ) >= frameList.Length )
      absReadPos = absWritePos - ( frameList.Length - 1 ) ;
      
    // start parsing
    AudioFrame af ;
    // Compensates the previous span's overshoot: if the last call ended 100,000 cycles past its
    // end, errorCycles is -100,000 and this span starts 100,000 cycles later.
    long currentCycles = startCycles - errorCycles ;
    
    // get next audio frame
    af = GetFrame( absReadPos++ ) ;

    // full frames only
    while ( endCycles - ( currentCycles ) > 0 ) 
    {
      // skip the frame if we're behind its middle
      if ( ( currentCycles - af.PTS.Cycles ) * 2 > af.Duration )
      {
        af = GetFrame( absReadPos++ ) ;
        continue ;
      }

      af.Write( s, sortDts ) ;
      s.IddWriter.Write( iddPos ) ;

      iddPos += af.Length ;
      
      currentCycles += af.Duration ;
      
      sortDts += af.Duration ;
    }
    
    // The loop stops only once currentCycles reaches endCycles, so after writing this remainder is
    // zero or negative.
    errorCycles = endCycles - (currentCycles ) ;
    
    return ;
  }  
}

/// <summary>
/// Fills the ring with AC3 frames and reads them through the DVD AC3 PES reader, starting at the
/// packet, sync value and position where AVStream found the stream.
/// </summary>
class DvdAC3_ES : AudioES, IEsStream
{
  public DvdAC3_ES( PacketList pl, Packet p, uint s, int pos ) : base( pl )
  {
    for ( int a = 0 ; a < frameList.Length ; a++ )
      frameList[a] = new AC3Frame() ;
    pes = new DvdAC3_PES( pl, p, s, pos ) ;
  }
}
/// <summary>
/// Same ring setup as DvdAC3_ES, differing only in the PES reader class.
/// </summary>
class AC3_ES : AudioES, IEsStream
{
  public AC3_ES( PacketList pl, Packet p, uint s, int pos ) : base( pl )
  {
    for ( int a = 0 ; a < frameList.Length ; a++ )
      frameList[a] = new AC3Frame() ;
    pes = new AC3_PES( pl, p, s, pos ) ;
  }
}
/// <summary>
/// MP2 counterpart: MP2 frames in every slot and an MP2 PES reader.
/// </summary>
class MP2_ES : AudioES, IEsStream
{
  public MP2_ES( PacketList pl, Packet p, uint s, int pos ) : base( pl )
  {
    for ( int a = 0 ; a < frameList.Length ; a++ )
      frameList[a] = new MP2Frame() ;
    pes = new MP2_PES( pl, p, s, pos ) ;
    
  }
}

/// <summary>
/// Each frame keeps its header fields as parsed by ParseFrame; Length and Duration are computed
/// from them, so the fields must be set, by parsing or through the HashCode setter, before the
/// buffer is used.
/// </summary>
abstract class AudioFrame
{
  protected byte[] buffer ;
  public TimeStamp PTS ;
  public bool IsResync = false ;
  
  /// <summary>
  /// AC3 ParseFrame rejects frames longer than this buffer; the largest MP2 table entry, 1254
  /// bytes, fits.
  /// </summary>
  public AudioFrame() { buffer = new byte[ 3594 ] ; PTS = new TimeStamp() ; }
  
  // info about the audio frame
  // HashCode changes when the format of the stream changes
  public abstract int Length { get ; } 
  public abstract long Duration { get ; }
  
  public abstract int ParseFrame( int readLength ) ;
  
  public abstract int HashCode { get ; set ; }

  // HashCode less the bit that pads the frame by one byte or word
  public abstract int FormatCode { get ; }
  
  public void Write( ISplitWriter dataStream, long sortDts ) 
  {
    dataStream.Write( buffer, 0, this.Length, sortDts, 0, false ) ;
  }
  
  public void Write( BinaryWriter hashWriter ) { hashWriter.Write( this.HashCode) ; }
  
  public void Read( Stream dataStream, BinaryReader hashReader ) 
  { HashCode = hashReader.ReadInt32() ; dataStream.Read( buffer, 0, this.Length ) ; }
  
  //returns 0 on a full frame, 1 if no more data, negative on a damaged frame
  public int Read( IPesStream pes )
  {
    // Cleared so AudioES.Read can tell frames that received a PES timestamp from those that
    // didn't.
    PTS.Cycles = 0 ;
    IsResync = false ;
    
    int count = 0 ;
    int err ;
    do
    {
      int readLength = pes.Read( buffer, count ) ;
      if ( readLength == -1 )
        return 1 ;
      count += readLength;
      
      // ParseFrame sees the running byte total; a positive result is how many bytes are still
      // missing, so reading repeats until the frame is complete (0) or damaged (negative).
      err = ParseFrame( count ) ;
    }
    while (  err > 0  );
    
    return err ;
  }
}

/// <summary>
/// Header fields come from bytes 2 and 3 after a sync check on bytes 0 and 1. The table row is the
/// 5-bit bitRateIndex; columns 0-2 are frame lengths per sample rate index, and column 3 is what
/// ToString prints as kBit/s.
/// </summary>
class MP2Frame : AudioFrame
{
  static int[,] bitRateIndexTable = new int[,]
  {
    { -1,  -1,  -1,  -1},  /* 0000 */
      { -1,  -1,  -1,  -1},  /* 0001 */
      {104,  96, 144,  32},  /* 0010 */
      {105,  96, 144,  32},  /* 0011 */
      {156, 144, 216,  48},  /* 0100 */
      {157, 144, 216,  48},  /* 0101 */
      {182, 168, 252,  56},  /* 0110 */
      {183, 168, 252,  56},  /* 0111 */
      {208, 192, 288,  64},  /* 1000 */
      {209, 192, 288,  64},  /* 1001 */
      {261, 240, 360,  80},  /* 1010 */
      {262, 240, 360,  80},  /* 1011 */
      {313, 288, 432,  96},  /* 1100 */
      {314, 288, 432,  96},  /* 1101 */
      {365, 336, 504, 112},  /* 1110 */
      {366, 336, 504, 112},  /* 1111 */
      {417, 384, 576, 128},  /* 10000 */
      {418, 384, 576, 128},  /* 10001 */
      {522, 480, 720, 160},  /* 10010 */
      {523, 480, 720, 160},  /* 10011 */
      {626, 576, 864, 192},  /* 10100 */
      {627, 576, 864, 192},  /* 10101 */
      {731, 672,1008, 224},  /* 10110 */
      {732, 672,1008, 224},  /* 10111 */
      {835, 768,1152, 256},  /* 11000 */
      {836, 768,1152, 256},  /* 11001 */
      {1044, 960,1440, 320}, /* 11010 */
      {1045, 960,1440, 320}, /* 11011 */
      {1253,1152,1728, 384}, /* 11100 */
      {1254,1152,1728, 384}, /* 11101 */
      { -1,  -1,  -1,  -1},  /* 11110 */
      { -1,  -1,  -1,  -1}   /* 11111 */
  } ;
  
  static string[] sampleRateString = { "44.1kHz", "48kHz", "32kHz" } ;
  static long[] sampleRate = { 44100, 48000, 32000 } ;
  
  static string[] modeString = { "stereo", "joint stereo", "dual channel", "single channel"} ;
  int bitRateIndex ;
  int sampleRateIndex ;
  int modeIndex ;



  public override int ParseFrame( int readLength )
  {
    // check for minimum length
    if ( readLength < 3 )
      return 1;
    
    // header check
    if ( this.buffer[0] != 0xff )
      return -1;
    
    if ( (this.buffer[1] & ~0x01) != 0xfc )
      return -2 ;
    
    // Byte 2's high nibble becomes bits 1-4 and its bit 1 becomes bit 0: byte 0x94 gives row 18
    // and sample rate index 1, so Length is 480.
    bitRateIndex = ( buffer[2] & 0xF0 ) >> 3 | ( buffer[2] & 2 ) >> 1  ;
    sampleRateIndex = ( buffer[2] & 12 ) >> 2 ;
    
    if ( sampleRateIndex == 3 )
      return -5 ;
    
    modeIndex = ( buffer[3] & 192 ) >> 6  ;
    // test bitrate index
    if ( bitRateIndexTable[ this.bitRateIndex, 3 ] == -1 )
     return -3 ;

    // test sample rate
    if ( this.sampleRateIndex > 2 ) 
      return -4 ;
    
    
    // Positive means more bytes are needed; negative means more than one frame was read.
    int ret = this.Length - readLength;

    // return length if smaller than frame
    if ( ret != 0 )
       return ret ;
       
    return 0 ;
  }

    
  public override int HashCode 
  { 
    set 
    {
      sampleRateIndex = value & 3 ;
      bitRateIndex = ( value & 0x1f << 2) >> 2 ;
      modeIndex = ( value & 3 << 7 ) >> 7 ;
    }

    get
    { 
      // Layout: bits 0-1 sample rate index, bits 2-6 bitrate row, bits 7-8 mode.
      return modeIndex << 7 | bitRateIndex << 2 | sampleRateIndex ;
    }
  }

  /// <summary>
  /// Clearing bit 2 drops the row's low bit, so paired rows that differ only in frame length
  /// produce the same format code.
  /// </summary>
  public override int FormatCode { get { return HashCode & ~( 1 << 2 ) ; } }
    
  public override string ToString()
  {
    return String.Format( "MP2 Audio; {0}; {1}kBit/s; {2}",
                          sampleRateString[ sampleRateIndex ],
                          bitRateIndexTable[bitRateIndex, 3 ],
                          modeString[ modeIndex ]) ;
  }
    
  public override int Length { get { return bitRateIndexTable[ bitRateIndex, sampleRateIndex ] ; } }
  /// <summary>
  /// 1152 samples per frame, so 423,360 cycles at 48kHz, three quarters of an AC3 frame.
  /// </summary>
  public override long Duration { get { return ( 1152 * TimeStamp.CyclesPerSecond ) / sampleRate[ sampleRateIndex ] ; } }
} ;


/// <summary>
/// Sync bytes 0x0b 0x77; byte 4 holds the sample rate code (top two bits) and frame size code (low
/// six bits), and byte 6 the coding mode (top three bits).
/// </summary>
class AC3Frame : AudioFrame
{
  // frame sizes in 16-bit words, one row per pair of frame size codes:
  // 48kHz, 44.1kHz (odd codes add one word), 32kHz, kBit/s
  static int[,] frameSizeTable = new int[,]
  {
    {   64,   69,   96,  32 },
    {   80,   87,  120,  40 },
    {   96,  104,  144,  48 },
    {  112,  121,  168,  56 },
    {  128,  139,  192,  64 },
    {  160,  174,  240,  80 },
    {  192,  208,  288,  96 },
    {  224,  243,  336, 112 },
    {  256,  278,  384, 128 },
    {  320,  348,  480, 160 },
    {  384,  417,  576, 192 },
    {  448,  487,  672, 224 },
    {  512,  557,  768, 256 },
    {  640,  696,  960, 320 },
    {  768,  835, 1152, 384 },
    {  896,  975, 1344, 448 },
    { 1024, 1114, 1536, 512 },
    { 1152, 1253, 1728, 576 },
    { 1280, 1393, 1920, 640 }
  } ;

  static long[] sampleRate = { 48000, 44100, 32000 } ;

  int sampleRateCode ;
  int frameSizeCode ;
  int audioCodingMode ;

  public override int ParseFrame( int readLength )
  {
    // check for minimum length
    if ( readLength < 7 )
      return 1 ;

    // header check
    if ( this.buffer[0] != 0x0b || this.buffer[1] != 0x77 )
      return -1 ;

    sampleRateCode = ( buffer[4] & 0xc0 ) >> 6 ;
    frameSizeCode = buffer[4] & 0x3f ;
    audioCodingMode = ( buffer[6] & 0xe0 ) >> 5 ;

    if ( sampleRateCode == 3 )
      return -2 ;

    // The table has 19 rows, one per pair of codes, covering codes 0-37.
    if ( frameSizeCode > 37 )
      return -3 ;

    // 640 kBit/s at 32kHz doesn't fit the frame buffer
    if ( this.Length > this.buffer.Length )
      return -4 ;

    // Positive means more bytes are needed; negative means too much was read.
    return this.Length - readLength ;
  }

  public override int HashCode
  {
    set
    {
      // Hash layout: bits 0-5 frame size code, bits 6-7 sample rate code, bits 8-10 coding mode.
      frameSizeCode = value & 0x3f ;
      sampleRateCode = ( value & 3 << 6 ) >> 6 ;
      audioCodingMode = ( value & 7 << 8 ) >> 8 ;
    }

    get
    {
      return audioCodingMode << 8 | sampleRateCode << 6 | frameSizeCode ;
    }
  }

  /// <summary>
  /// Clears the frame size code's low bit, which only adds a word at 44.1kHz.
  /// </summary>
  public override int FormatCode { get { return HashCode & ~1 ; } }

  public override int Length
  {
    get
    {
      // Code 21 at 44.1kHz reads row 10, giving 417 + 1 = 418 words, or 836 bytes; at 48kHz the
      // same code gives 384 words, or 768 bytes.
      int words = frameSizeTable[ frameSizeCode >> 1, sampleRateCode ] ;
      if ( sampleRateCode == 1 )
        words += frameSizeCode & 1 ;
      return words * 2 ;
    }
  }

  /// <summary>
  /// 1536 samples a frame; 564480 cycles at 48000 Hz.
  /// </summary>
  public override long Duration { get { return ( 1536 * TimeStamp.CyclesPerSecond ) / sampleRate[ sampleRateCode ] ; } }
} ;


/// <summary>
/// Finds which PES stream a packet list carries and creates its parser. syncIdCount and the sync
/// register persist across calls and packets, so counting resumes where the last call stopped.
/// </summary>
class AVStream
{
  private PacketList inPacketList ;
  public IEsStream Parser = null ;
  private int[] syncIdCount ;
  private uint sync ;
  private bool isSynced = false ;
  
  public PSPackList.Data DataType = PSPackList.Data.None ;

  public AVStream( PacketList inPacketList )  
  {
    this.inPacketList = inPacketList ;

    syncIdCount = new int[256] ;
    for ( int a = 0 ; a < syncIdCount.Length ; a++ )
      syncIdCount[a] = 0 ;

    sync = 0 ;
  }
  
  // count the PES stream ids and open a parser on the first one seen MinSyncCount times
  public bool SyncOnAnyStream()
  {
    if ( isSynced )
      return true ;

    for (;;)
    {
      Packet packet = inPacketList.Read() ;
      if ( packet == null )
        return false ;

      for ( int pos = packet.DataOffset ; pos < packet.UsedLength ; pos++ )
      {
        uint lastSync = sync ;
        // Newest byte enters at the top: after bytes 00 00 01 and an id, the low 24 bits read
        // 0x010000 and the top byte is the id. lastSync keeps the register from before this byte
        // for the parser.
        sync = ( sync >> 8 ) | (uint)packet.Buffer[pos] << 24 ;
        if ( ( sync & 0xffffff ) != 0x010000 )
          continue ;

        int id = (int)( sync >> 24 ) ;
        int payload = 0 ;
        if ( id == 0xbd )
        {
          // private stream 1: the first payload byte tells teletext and DVD AC3 apart
          if ( pos + 5 >= packet.UsedLength || pos + 6 + packet.Buffer[pos + 5] >= packet.UsedLength )
            continue ;
          payload = packet.Buffer[ pos + 6 + packet.Buffer[pos + 5] ] ;
          if ( payload >= 0x10 && payload <= 0x1f )
            continue ;
        }
        else if ( id < 0xc0 || id > 0xef )
          continue ;

        // The first id to reach MinSyncCount picks the parser, even if another stream started
        // earlier.
        if ( ++syncIdCount[id] < inPacketList.Record.MinSyncCount )
          continue ;

        if ( id >= 0xe0 )
        {
          Parser = new VideoES( inPacketList, packet, lastSync, pos ) ;
          DataType = PSPackList.Data.Video ;
        }
        else if ( id >= 0xc0 )
        {
          Parser = new MP2_ES( inPacketList, packet, lastSync, pos ) ;
          DataType = PSPackList.Data.MP2 ;
        }
        else
        {
          // A private-stream payload byte from 0x80 to 0x87 selects the DVD AC3 reader.
          if ( payload >= 0x80 && payload <= 0x87 )
            Parser = new DvdAC3_ES( inPacketList, packet, lastSync, pos ) ;
          else
            Parser = new AC3_ES( inPacketList, packet, lastSync, pos ) ;
          DataType = PSPackList.Data.AC3 ;
        }
        isSynced = true ;
        return true ;
      }
    }
  }

  public bool Read() { return Parser.Read() ; }
  public void Write( BinaryWriter bw ) { Parser.Write(bw) ; }
  public void Write( ESSplitWriter s ) { Parser.Write(s) ; }
  public void WriteIddLast( ESSplitWriter s ) { Parser.WriteIddLast(s) ; }
}

class PESWriter
{
  Record record ;
  ISplitWriterList writerList ;
  
  /// <summary>
  /// Does all its work in the constructor: opens one writer per stream, then copies raw packet
  /// payloads from DataOffset until the record stops or a full pass finds nothing to copy.
  /// </summary>
  public PESWriter( Record record, ISplitWriterList writerList )
  {
    if ( record.Streams == null )
      return ;
    
    if ( record.Streams.List.Length == 0 )
      return ;
    
    this.record = record ;
    this.writerList = writerList ;
    
    record.IsESSync = false ;
    
    // write pes with no extra header elements
    if ( record.StreamType == Record.StreamTypes.TS )
    {
      for ( int a = 0 ; a < record.Streams.List.Length ; a++ )
        writerList.Add( record.BaseFileName, PSPackList.Data.Other ) ;
    }
    else
    
    for ( int a = 0 ; a < record.Streams.List.Length ; a++ )
    {
      if ( record.Streams.AvString[a] == 'v' )
        writerList.Add( record.BaseFileName, PSPackList.Data.Video ) ;
      else
        writerList.Add( record.BaseFileName, PSPackList.Data.MP2 ) ;
    }

    //writer pes
    bool isEmpty ;
    do
    {
      isEmpty = true ;
      Thread.Sleep(100) ;     
      for ( int a = 0 ; a < record.Streams.List.Length ; a++ )
      for (;;)
      {
        // A stream that isn't ready counts as not empty, so the outer loop keeps waiting for it.
        if ( record.Streams.List[a].CheckReadWriteDistance() == false )
        {
          isEmpty = false ;
          break ;
        }
        
        Packet p = record.Streams.List[a].Read() ;
        if ( p == null )
        {
          break ;
        }
        isEmpty = false ;
        writerList[a].Write( p.Buffer, p.DataOffset, p.UsedLength - p.DataOffset, 0, 0, false ) ;
        
        
      }
      
      
    }
    while ( !record.IsStopped && !isEmpty ) ;
    
    
    
    record.IsStreamWriterExit = true ;
    record.Log.Write( "PESWriter stopped\n" ) ;
    writerList.Close() ;
  }
}

/// <summary>
/// The constructor blocks for the whole run: it picks a primary stream, chooses synced, unsynced or
/// raw PES output, and at exitWriter closes the writers and sets IsStreamWriterExit.
/// </summary>
class ESSync
{
  private Record record ;
  private ISplitWriterList writerList = null ;
  private int primaryStream ;
  public string LongestSplitFileNames { get { return writerList.LongestSplitFileNames ; } }
  
  private PSPackList.Data FindSync( int streamNum )
  {
    PacketList pl = record.Streams.List[streamNum] ;
    
    // Opens a writer only when sync succeeds; on failure DataType stays None and Writer stays
    // null.
    if ( pl.InAVStream.SyncOnAnyStream() ) 
      pl.Writer = writerList.Add( record.BaseFileName, pl.InAVStream.DataType ) ;
    
    return pl.InAVStream.DataType ;
  }

  public ESSync( Record record, ISplitWriterList writerList )
  {
    if ( record.Streams == null )
      return ;


    
    
    if ( record.Streams.List.Length == 0 )
      return ;
    
    this.record = record ;
    this.writerList = writerList;
    
    for ( int a = 0 ; a < record.Streams.List.Length ; a++ )
    {
      PacketList pl = record.Streams.List[a] ;
      pl.InAVStream = new AVStream( pl ) ;
    }
    
    // find a packetlist with data to sync

    for (;;)
    {
      for ( int a = 0 ; a < record.Streams.List.Length ;a++ )
      {
        if ( record.Streams.List[a].CheckReadWriteDistance() )
        {
          // A stream or record already stopped when data shows up ends the run without writing.
          if ( !record.Streams.List[a].IsStopped && !record.IsStopped )
          {
            primaryStream = a ;
            goto foundPrimaryStream ;
          }
          else goto exitWriter ;
        }
      }
    Thread.Sleep( 500 ) ;
      // Stopping while waiting returns straight away, before exitWriter.
      if ( record.IsStopped )
      {
        record.Log.Write( "ESSync stopped\n" ) ;
        return ;
      }
    }
    
foundPrimaryStream:    
    // only a video stream carries the sync; any other first stream is written unsynced
    if ( FindSync( primaryStream ) != PSPackList.Data.Video )
    {
      WriteUnsynced() ;
      goto exitWriter ;
    }
    
    record.IsESSync = true ;
    for ( int a = 0 ; a < record.Streams.List.Length ; a++ )
    { 
      if ( a == primaryStream ) continue ;
      
      // One stream that ends before syncing makes the whole record fall back to raw PES output.
      if ( FindSync( a ) == PSPackList.Data.None )
      {
        record.IsESSync = false ;
        break ;
      }
    }

    
    // write unsynced
    if ( record.IsESSync )
    {
      WriteSynced() ;
      goto exitWriter ;
    }
    else
    {
      WritePES() ;
      goto exitWriter ;
    }

exitWriter:


   writerList.Close() ;
   record.IsStreamWriterExit = true ;
   
   if ( record.IsStreamErrors ) record.Log.Write( "ESSync stopped - stream errors found\n" ) ;
   else record.Log.Write( "ESSync stopped - no stream errors\n" ) ;
  }
  
  private void WritePES()
  {
    record.Log.Write( "can't sync - writing pes streames\n" ) ;
    // Raw output goes through its own PESSplitWriterList; the list passed to ESSync is still
    // closed at exitWriter.
    new PESWriter( record, new PESSplitWriterList() ) ;
  }
  /// <summary>
  /// Passes run every 100 ms. Unsynced streams try FindSync once data is available, and each active
  /// stream is parsed and written batch by batch until it ends, which closes its index. Looping
  /// stops when the record stops or a pass finds nothing to do.
  /// </summary>
  private void WriteUnsynced()
  {
    record.IsESSync = false ;
    
    PacketList pl ;
    bool isEmpty ;
    do 
    {
      isEmpty = true ;
      Thread.Sleep( 100 ) ;
      for ( int a = 0 ; a < record.Streams.List.Length ; a++ )
      {
        pl = record.Streams.List[a] ;

        // open files if not opened by old esSync
        if ( pl.InAVStream.DataType == PSPackList.Data.None )
        {
          if ( !pl.CheckReadWriteDistance() ) continue ;
          if ( FindSync( a ) == PSPackList.Data.None ) continue ;
        }
      
      
        
        for (;;)
        {
          if ( pl.IsActive == false ) break ;
          if ( ! pl.CheckReadWriteDistance() )
          {
            isEmpty = false ;
            break ;
          }
         
          // write until no data available
          if ( ! pl.InAVStream.Read() )
          {
            pl.IsActive = false ;
            pl.Writer.IsActive = false ;
            pl.InAVStream.WriteIddLast( (ESSplitWriter)( pl.Writer ) ) ;
            break ;
          }
          isEmpty = false ;
          if ( pl.Writer == null ) System.Console.WriteLine(a) ;
          pl.InAVStream.Write( (ESSplitWriter)( pl.Writer ) ) ;
        }
      }
    }
    while ( !record.IsStopped && !isEmpty ) ;
    // Closes the index of every opened stream still active once writing stops; an ended stream
    // closed its index when it ended.
    for ( int a = 0 ; a < record.Streams.List.Length ; a++ )
    {
      pl = record.Streams.List[a] ;
      if ( pl.Writer != null && pl.IsActive )
        pl.InAVStream.WriteIddLast( (ESSplitWriter)( pl.Writer ) ) ;
    }
  }

  private void WriteSynced()
  {
    record.IsESSync = true ;
    
    PacketList[] pls = record.Streams.List ;
    VideoES primaryParser = (VideoES)( pls[primaryStream].InAVStream.Parser ) ;
    AudioES secondaryParser ;
    
    // reset streams
    long maxAudioStartCycles = 0 ;
    for ( int a = 0 ; a < pls.Length ; a++ )
    {
      if ( a == primaryStream ) continue ; 

      // pass if stream is corrupt
      if ( pls[a].InAVStream.DataType == PSPackList.Data.None )
      { 
        pls[a].IsActive = false ;
        continue ;
      }

      // first read till one stream ended or buffer is full
      secondaryParser = (AudioES)( pls[a].InAVStream.Parser ) ;

      // The first Read parses up to the first PES timestamp; a stream that ends before that is
      // dropped.
      if ( secondaryParser.Read() == false )
      {
        pls[a].IsActive = false ;
        //sub-stream finished before one full-stream buffer, don't use it
        pls[a].Writer.IsActive = false ;
      }
      else
      {
        //reverse thinking
        //find the maximum synced time 
        //it can only be lower or equal current time of primary parser
        long audioStartCycles = secondaryParser.LastCycles ;
        // Video cycles starting before this time are skipped, so every audio stream has frames
        // from the first written cycle.
        if ( audioStartCycles > maxAudioStartCycles )
         maxAudioStartCycles = audioStartCycles ;
      }
    }

    long lastCycles = 0 ;
    long currentCycles = 0 ;
    bool needWriteSequenceHeader = true ;
    int startSequenceSkip = record.StartSequenceSkip ;
    
    while(true)
    {
      // wait for read data
      while ( pls[primaryStream].CheckReadWriteDistance() == false ) 
      { if ( record.IsStopped ) break ; Thread.Sleep( 100 ) ; }

      // read over to video cycle
      if ( primaryParser.Read() == false )
      {
        // write index for last
        primaryParser.WriteIddLast( (ESSplitWriter)( pls[primaryStream].Writer ) ) ;
        
        for ( int a = 0 ; a < pls.Length ; a++ )
          { if ( a == primaryStream || pls[a].IsActive == false ) continue ;
            secondaryParser = (AudioES)( pls[a].InAVStream.Parser ) ;
            secondaryParser.WriteIddLast( (ESSplitWriter)( pls[a].Writer ) ) ; }

        return ;
      }
    
      currentCycles = primaryParser.StartCycles ;

      // skip one packet and continue if out of sync! 
      if ( currentCycles < maxAudioStartCycles )
        continue ;
      
      // log resync 
      if ( currentCycles != lastCycles )
      { 
        record.Log.Write( String.Format("{0}: video resync\n", primaryParser.PTS.ToString( 176400L ) )) ;
        
        if ( needWriteSequenceHeader == false ) record.IsStreamErrors = true ;
        needWriteSequenceHeader = true ;
      }
      lastCycles = primaryParser.EndCycles ;
      
      // second read until to new cycles
      bool isAudioFormatChange = false ;
      for ( int a = 0 ; a < pls.Length ; a++ )
      {
        if ( a == primaryStream || pls[a].IsActive == false ) continue ;

        secondaryParser = (AudioES)( pls[a].InAVStream.Parser ) ;

        // Audio is read through the cycle's end even when the cycle is later skipped, so rings
        // stay current; Write then drops frames older than the written span.
        if ( secondaryParser.Read( currentCycles, primaryParser.EndCycles ) == false )
        {
          pls[a].IsActive = false ;
          //sub-stream finished, don't use it
          pls[a].Writer.IsActive = false ;
          
          // write extra struct (currenty parser index) for sub-streams
          secondaryParser.WriteIddLast( (ESSplitWriter)( pls[a].Writer ) ) ;
        }
        if ( secondaryParser.IsFormatChange )
          isAudioFormatChange = true ;
      }

      // skip first frames
      if ( startSequenceSkip > 0 ) startSequenceSkip-- ;
      else
      {
        if ( record.IsVideoFormatChangeSplit && primaryParser.IsFormatChange && !needWriteSequenceHeader )
        {
          record.Log.Write( String.Format( "{0}: video split\n", primaryParser.PTS.ToString( 176400L ) ) ) ;
          primaryParser.WriteIddLast( (ESSplitWriter)( pls[primaryStream].Writer ) ) ;
          
          primaryParser.Split() ;
          
          for ( int a = 0 ; a < pls.Length ; a++ )
          { if ( a == primaryStream || pls[a].IsActive == false ) continue ;
            secondaryParser = (AudioES)( pls[a].InAVStream.Parser ) ;
            secondaryParser.WriteIddLast( (ESSplitWriter)( pls[a].Writer ) ) ;
            secondaryParser.Split() ; } 
          
          writerList.Split() ;
          needWriteSequenceHeader = true ;
          
          // The split cycle itself counts as the first skipped one: a setting of 3 leaves 2 and
          // continues, dropping 3 cycles. With 0 the value is clamped and this cycle is written
          // into the new files.
          startSequenceSkip = record.VideoFormatChangeSequenceSkip - 1 ;
          if ( startSequenceSkip < 0 ) startSequenceSkip = 0 ;          
          else continue ;
        }
        
        // Needs a file already started; a video split in the same cycle sets
        // needWriteSequenceHeader, so that cycle is written instead.
        if ( record.IsAudioFormatChangeSplit && isAudioFormatChange != false && !needWriteSequenceHeader )
        {
          record.Log.Write( String.Format( "{0}: audio split\n", primaryParser.PTS.ToString( 176400L ) ) ) ;

          primaryParser.WriteIddLast( (ESSplitWriter)( pls[primaryStream].Writer ) ) ;
          
          primaryParser.Split() ;
          
          for ( int a = 0 ; a < pls.Length ; a++ )
          { if ( a == primaryStream || pls[a].IsActive == false ) continue ;
            secondaryParser = (AudioES)( pls[a].InAVStream.Parser ) ;
            secondaryParser.WriteIddLast( (ESSplitWriter)( pls[a].Writer ) ) ;
            secondaryParser.Split() ; } 

          writerList.Split() ;
          needWriteSequenceHeader = true ;
          
          // Unlike the video split, the current cycle isn't written and the full setting is
          // skipped afterwards: a setting of 2 drops three cycles.
          startSequenceSkip = record.AudioFormatChangeSequenceSkip ;
          if ( startSequenceSkip < 0 ) startSequenceSkip = 0 ;          
        }
        
        
        else
        {

          if ( needWriteSequenceHeader )
          {
            // Called once on the first written cycle of each new file or after a resync.
            primaryParser.RemoveTrailingBFrames() ;
            needWriteSequenceHeader = false ;
          }
          
          
          // write until full and exit
          // a video cycle is the exit condition
          primaryParser.Write( (ESSplitWriter)( pls[primaryStream].Writer ) ) ;
          currentCycles = primaryParser.StartCycles ;
          lastCycles = primaryParser.EndCycles ;
        
          for ( int a = 0 ; a < pls.Length ; a++ )
          { if ( a == primaryStream || pls[a].IsActive == false ) continue ;
            secondaryParser = (AudioES)( pls[a].InAVStream.Parser ) ;
            // Each audio stream gets exactly the written video cycle's span, with errorCycles
            // absorbing frame-boundary remainders.
            secondaryParser.Write( (ESSplitWriter)( pls[a].Writer ), currentCycles, lastCycles  ) ; }
        }
      }      
    }
  }
}


//varies lengths
//variy time
class Packet
{
  /// <summary>
  /// Bytes [DataOffset, UsedLength) are payload; reads fill from index 0, and UsedLength 0 means
  /// the stream returned no data.
  /// </summary>
  public byte[] Buffer = null ;
  public int UsedLength = 0 ;
  public int DataOffset = 0 ;
  
  System.IAsyncResult ReadAsyncResult = null ;

  public Packet( int Length ) 
  {
    Buffer = new byte[Length] ;
  }
  
  public int Length{ get { return Buffer.Length ; } } 


  public void Read( Stream s ) { UsedLength = s.Read( Buffer, 0, Buffer.Length ) ; }
  
  /// <summary>
  /// Each BeginRead must be completed by EndRead on the same packet; ReadAsyncResult holds the
  /// pending read.
  /// </summary>
  public void BeginRead( Stream s ) { ReadAsyncResult = s.BeginRead( Buffer, 0, Buffer.Length, null, null) ; }
  public void EndRead( Stream s ) { UsedLength = s.EndRead( ReadAsyncResult); }
}


class UdpPacket  : Packet
{
  public UdpPacket() : base( 1472 ) 
  { 
    // An 8-byte header precedes the payload; bytes 4-7 form a big-endian counter, so 00 00 01 02
    // gives 258.
    DataOffset = 8 ;
    UsedLength = 1472 ;
  }

  public enum PacketStatus { Standart = 0x00, SPktLast = 0x01, StreamLast = 0x02 } ;
  public int PacketPos { get { return Buffer[0] ; } }
  public PacketStatus Status { get { return (PacketStatus)Buffer[1] ; } }
  public int  SPktBuf { get { return Buffer[2] ; } }
  public int Stream { get { return Buffer[3] ; } }
  public int StreamPacket { get { return Buffer[4] << 24 | Buffer[5] << 16 | Buffer[6] << 8 | Buffer[7] ; } }
} ;


class AudioPacket : Packet
{ 
  public AudioPacket() : base( 100000 ) { }
} ;

class VideoPacket : Packet
{ 
  public VideoPacket() : base( 700000 ) { }
} ;

//PacketLists

abstract class PacketList
{
  /// <summary>
  /// Shared Record supplies the log, stop flags and MinSyncCount to parsers and writers using this
  /// list.
  /// </summary>
  public Record Record ;
  public abstract Packet Read() ;
  
  public void IncCount() { count++ ; }
  public void DecCount() { count-- ; }
  public int GetCount() { return count ; }
  
  /// <summary>
  /// Callers treat false as "no data yet" and wait; this default always reports data ready.
  /// </summary>
  public virtual bool CheckReadWriteDistance( ) { return true ; }
  
  private int count = 0 ;
  public AVStream InAVStream = null ;
  /// <summary>
  /// Cleared when a stream ends or can't be used; writing loops then skip it.
  /// </summary>
  public bool IsActive = true ;
  public virtual bool IsStopped { get { return false; } }
    
  /// <summary>
  /// Set by ESSync.FindSync; stays null for a stream that never synced.
  /// </summary>
  public ISplitWriter Writer = null;
}

/// <summary>
/// Double-buffers reads: one packet is always being filled while the other is returned. A returned
/// packet is reused two Read calls later, so its data must be used before that.
/// </summary>
class StreamPacketList : PacketList
{
  private Packet readPacket ;
  private Packet lastPacket ;
  
  private Stream readStream ;

  public StreamPacketList( Stream s, int length, Record record ) 
  { 
    Record = record;
    
    readPacket = new Packet( length ) ;
    lastPacket = new Packet( length ) ;
    readPacket.BeginRead( s ) ;
    
    readStream = s ;
  }

  
  private void Exchange( ref Packet a, ref Packet b ) 
  {
    Packet tmp = a ;
	a = b ;
	b = tmp ;
  }
  public override Packet Read() 
  {
    // The pending read must finish before the swap; the next BeginRead then targets the buffer not
    // being returned.
    readPacket.EndRead( readStream ) ;
    
    Exchange( ref readPacket, ref lastPacket ) ;

    readPacket.BeginRead( readStream ) ;
    
    // A read of zero bytes marks the end of the stream and is reported as null.
    if ( lastPacket.UsedLength == 0 )
      return null ; 

    return lastPacket ;
  }
  
  //no sequenzing needed (ok, maybe for upd)
  //nor resizing
  
} ;
