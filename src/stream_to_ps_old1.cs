/*
 * Builds fixed-size MPEG program stream packs that carry audio: MPEG audio packets use stream id
 * 0xC0 ORed with the stream number, and AC3 goes in private stream 0xBD with a sub-stream byte.
 * Each class keeps one reusable buffer whose PES header is filled in by the constructor. Read
 * calls append payload chunks and pick the timestamp. Write then fills in the packet length and
 * PTS, emits the pack header, the packet and any padding through the writer, and resets the fill
 * state for the next pack. The First variants add three extra header bytes at offsets 14 to 16, so
 * they hold less payload.
 */
using System;

class FirstMP2Pack:PSPack {
	/// <summary>
	/// Payload capacity. With the 17-byte header at dataOffset this makes 2034 bytes per packet,
	/// the same total as 2020+14, 2013+21 and 2016+18 in the other three classes.
	/// </summary>
	public const int Length = 2017;
	public FirstMP2Pack(int streamNum) {
		// 31 is the largest number whose OR with 0xC0 stays in the MPEG audio stream id range,
		// giving at most 0xDF.
		if(streamNum > 31) throw new ArgumentOutOfRangeException("MP2StreamNum too large");
		packHeader = new PackHeader();
		paddingPacket = new PaddingPacket();
		pts = new TimeStamp();
		buffer = new byte[PSPack.Length];
		buffer[0] = 0x00;
		buffer[1] = 0x00;
		buffer[2] = 0x01;
		buffer[3] = (byte)(0xc0 | streamNum);
		buffer[6] = 0x80;
		buffer[7] = 0x81;
		// Header data length 8 covers the five PTS bytes at 9 to 13 plus the three extension bytes
		// at 14 to 16, so payload begins at 6 + 3 + 8 = 17, matching dataOffset.
		buffer[8] = 8;
		buffer[14] = 0x1e;
		buffer[15] = 0x60;
		buffer[16] = 0x3a;
	}
	/// <summary>
	/// Copies as much of the chunk as still fits and returns that count, so the caller must hand
	/// any remainder to the next pack; for example usedLength 2000 and length 50 give packLength 17
	/// and a full pack.
	/// </summary>
	public override int Read(byte[] buffer,int offset,int length,long sortCycles,long ptsOffsetCycles) {
		// A zero sortCycles field marks an empty pack, so the first chunk's value is stored; if
		// that first chunk was not copied whole, the next chunk's own value becomes the timestamp
		// instead.
		if(this.sortCycles == 0)
			this.sortCycles = sortCycles;
		else if(pts.Cycles == 0)
			pts.Cycles = sortCycles/PSMuxer.SortFactor;
		int packLength;
		if(Length - usedLength - length >= 0) packLength = length;
		else packLength = Length - usedLength;
		Array.Copy(buffer,offset,this.buffer,dataOffset + usedLength,packLength);
		// The stored first-chunk value becomes the timestamp only when this chunk was copied whole
		// and no timestamp is set yet.
		if(packLength == length && pts.Cycles == 0)
			pts.Cycles = this.sortCycles/PSMuxer.SortFactor;
		usedLength += packLength;
		return packLength;
	}
	public override void Write(ISplitWriter s,SystemClockReference scr) {
		// The big-endian length counts everything after byte 5: three fixed bytes, eight header
		// data bytes and the payload, hence usedLength + 11.
		buffer[4] = (byte)((usedLength + 11) >> 8);
		buffer[5] = (byte)((usedLength + 11) & 0xff);
		pts.Write(buffer,9,0x20);
		// Unused capacity: up to 7 bytes go into the pack header as stuffing, while anything more
		// is written as a separate padding packet after the data.
		int packStuffingLength = Length - usedLength;
		if(packStuffingLength <= 7) {	// packheader at front
			packHeader.Write(s,scr,packStuffingLength);
			s.Write(buffer,0,usedLength + dataOffset);
		} else {	// packheader at back
			packHeader.Write(s,scr,0);
			s.Write(buffer,0,usedLength + dataOffset);
			paddingPacket.Write(s,packStuffingLength);
		}
		// Clearing these three readies the object for the next pack; the constant header bytes
		// stay in the buffer.
		pts.Cycles = 0;
		sortCycles = 0;
		usedLength = 0;
	}
	private byte[] buffer;
	private PackHeader packHeader;
	private PaddingPacket paddingPacket;
	private TimeStamp pts;
	private const int dataOffset = 0x11;
	private int usedLength = 0;
}

class MP2Pack:PSPack {
	/// <summary>
	/// Without the extension bytes the header is 14 bytes, so three more payload bytes fit than in
	/// FirstMP2Pack.
	/// </summary>
	public const int Length = 2020;
	public MP2Pack(int streamNum) {
		if(streamNum > 31) throw new ArgumentOutOfRangeException("MP2StreamNum too large");
		packHeader = new PackHeader();
		paddingPacket = new PaddingPacket();
		pts = new TimeStamp();
		buffer = new byte[PSPack.Length];
		buffer[0] = 0x00;
		buffer[1] = 0x00;
		buffer[2] = 0x01;
		buffer[3] = (byte)(0xc0 | streamNum);
		buffer[6] = 0x80;
		buffer[7] = 0x80;
		buffer[8] = 5;
	}
	public override int Read(byte[] buffer,int offset,int length,long sortCycles,long ptsOffsetCycles) {
		if(this.sortCycles == 0)
			this.sortCycles = sortCycles;
		else if(pts.Cycles == 0)
			pts.Cycles = sortCycles/PSMuxer.SortFactor;
		int packLength;
		if(Length - usedLength - length >= 0) packLength = length;
		else packLength = Length - usedLength;
		Array.Copy(buffer,offset,this.buffer,dataOffset + usedLength,packLength);
		if(packLength == length && pts.Cycles == 0)
			pts.Cycles = this.sortCycles/PSMuxer.SortFactor;
		usedLength += packLength;
		return packLength;
	}
	public override void Write(ISplitWriter s,SystemClockReference scr) {
		// Three fixed bytes plus five header data bytes give usedLength + 8.
		buffer[4] = (byte)((usedLength + 8) >> 8);
		buffer[5] = (byte)((usedLength + 8) & 0xff);
		pts.Write(buffer,9,0x20);
		int packStuffingLength = Length - usedLength;
		if(packStuffingLength <= 7) {	// packheader at front
			packHeader.Write(s,scr,packStuffingLength);
			s.Write(buffer,0,usedLength + dataOffset);
		} else {	// packheader at back
			packHeader.Write(s,scr,0);
			s.Write(buffer,0,usedLength + dataOffset);
			paddingPacket.Write(s,packStuffingLength);
		}
		pts.Cycles = 0;
		sortCycles = 0;
		usedLength = 0;
	}
	private byte[] buffer;
	private PackHeader packHeader;
	private PaddingPacket paddingPacket;
	private TimeStamp pts;
	private const int dataOffset = 0x0e;
	private int usedLength = 0;
}

class FirstAC3Pack:PSPack {
	public const int Length = 2013;
	public FirstAC3Pack(int streamNum) {
		// The sub-stream byte is 0x80 ORed with the number, so it is at most 0x8F.
		if(streamNum > 15) throw new ArgumentOutOfRangeException("AC3StreamNum too large");
		packHeader = new PackHeader();
		paddingPacket = new PaddingPacket();
		pts = new TimeStamp();
		buffer = new byte[PSPack.Length];
		buffer[0] = 0x00;
		buffer[1] = 0x00;
		buffer[2] = 0x01;
		buffer[3] = 0xbd;
		buffer[6] = 0x80;
		buffer[7] = 0x81;
		buffer[8] = 8;
		buffer[14] = 0x1e;
		buffer[15] = 0x60;
		buffer[16] = 0x3a;
		// Private-stream payload starts with four bytes: the sub-stream id, a count byte fixed at
		// 2, and a two-byte field at 19 and 20 that Read fills in.
		buffer[17] = (byte)(0x80 | streamNum);
		buffer[18] = 2;
	}
	public override int Read(byte[] buffer,int offset,int length,long sortCycles,long ptsOffsetCycles) {
		if(this.sortCycles == 0)
			this.sortCycles = sortCycles;
		else if(pts.Cycles == 0) {
			pts.Cycles = sortCycles/PSMuxer.SortFactor;
			// When the timestamp comes from a later chunk, the two-byte field records where that
			// chunk starts in the payload, which is usedLength before copying; a first chunk
			// copied whole sets it to zero instead.
			this.buffer[19] = (byte)(usedLength >> 8);
			this.buffer[20] = (byte)(usedLength & 0xff);
		}
		int packLength;
		if(Length - usedLength - length >= 0) packLength = length;
		else packLength = Length - usedLength;
		Array.Copy(buffer,offset,this.buffer,dataOffset + usedLength,packLength);
		if(packLength == length && pts.Cycles == 0) {
			pts.Cycles = this.sortCycles/PSMuxer.SortFactor;
			this.buffer[19] = 0;
			this.buffer[20] = 0;
		}
		usedLength += packLength;
		return packLength;
	}
	public override void Write(ISplitWriter s,SystemClockReference scr) {
		// Three fixed bytes, eight header data bytes and the four sub-stream bytes give usedLength
		// + 15, and a dataOffset of 6 + 15 = 21.
		buffer[4] = (byte)((usedLength + 15) >> 8);
		buffer[5] = (byte)((usedLength + 15) & 0xff);
		pts.Write(buffer,9,0x20);
		int packStuffingLength = Length - usedLength;
		if(packStuffingLength <= 7) {	// packheader at front
			packHeader.Write(s,scr,packStuffingLength);
			s.Write(buffer,0,usedLength + dataOffset);
		} else {	// packheader at back
			packHeader.Write(s,scr,0);
			s.Write(buffer,0,usedLength + dataOffset);
			paddingPacket.Write(s,packStuffingLength);
		}
		pts.Cycles = 0;
		sortCycles = 0;
		usedLength = 0;
	}
	private byte[] buffer;
	private PackHeader packHeader;
	private PaddingPacket paddingPacket;
	private TimeStamp pts;
	private const int dataOffset = 0x15;
	private int usedLength = 0;
}

class AC3Pack:PSPack {
	public const int Length = 2016;
	public AC3Pack(int streamNum) {
		if(streamNum > 15) throw new ArgumentOutOfRangeException("AC3StreamNum too large");
		packHeader = new PackHeader();
		paddingPacket = new PaddingPacket();
		pts = new TimeStamp();
		buffer = new byte[PSPack.Length];
		buffer[0] = 0x00;
		buffer[1] = 0x00;
		buffer[2] = 0x01;
		buffer[3] = 0xbd;
		buffer[6] = 0x80;
		buffer[7] = 0x80;
		buffer[8] = 5;
		// Same sub-stream layout as FirstAC3Pack, shifted three bytes earlier, with the two-byte
		// field at 16 and 17.
		buffer[14] = (byte)(0x80 | streamNum);
		buffer[15] = 2;
	}
	public override int Read(byte[] buffer,int offset,int length,long sortCycles,long ptsOffsetCycles) {
		if(this.sortCycles == 0)
			this.sortCycles = sortCycles;
		else if(this.pts.Cycles == 0) {
			this.pts.Cycles = sortCycles/PSMuxer.SortFactor;
			this.buffer[16] = (byte)(usedLength >> 8);
			this.buffer[17] = (byte)(usedLength & 0xff);
		}
		int packLength;
		if(Length - usedLength - length >= 0) packLength = length;
		else packLength = Length - usedLength;
		Array.Copy(buffer,offset,this.buffer,dataOffset + usedLength,packLength);
		if(packLength == length && this.pts.Cycles == 0) {
			this.pts.Cycles = this.sortCycles/PSMuxer.SortFactor;
			this.buffer[16] = 0;
			this.buffer[17] = 0;
		}
		usedLength += packLength;
		return packLength;
	}
	public override void Write(ISplitWriter s,SystemClockReference scr) {
		// 3 + 5 + 4 header bytes give usedLength + 12, and dataOffset 18.
		buffer[4] = (byte)((usedLength + 12) >> 8);
		buffer[5] = (byte)((usedLength + 12) & 0xff);
		pts.Write(buffer,9,0x20);
		int packStuffingLength = Length - usedLength;
		if(packStuffingLength <= 7) {	// packheader at front
			packHeader.Write(s,scr,packStuffingLength);
			s.Write(buffer,0,usedLength + dataOffset);
		} else {	// packheader at back
			packHeader.Write(s,scr,0);
			s.Write(buffer,0,usedLength + dataOffset);
			paddingPacket.Write(s,packStuffingLength);
		}
		pts.Cycles = 0;
		sortCycles = 0;
		usedLength = 0;
	}
	private byte[] buffer;
	private PackHeader packHeader;
	private PaddingPacket paddingPacket;
	private TimeStamp pts;
	private const int dataOffset = 0x12;
	private int usedLength = 0;
}
