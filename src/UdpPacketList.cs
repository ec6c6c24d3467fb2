/*
 * A fixed ring of UDP packets indexed by each packet's stream packet number. The receiver calls
 * Write to place a packet at number % length and gets back the displaced packet object. The reader
 * calls Read to take packets in number order. Read waits while it has caught up with the highest
 * number written, and skips and logs numbers that never arrived. Write drops packets outside the
 * window and logs overflow runs. After Stop, Read returns null once data runs out.
 */
using System;
using System.Threading;

internal class UdpPacketList : PacketList {
  public override bool IsStopped { get { return isStopped; } }
  private const int stopDistance = 1;

  private UdpPacket[] packetList;
  /// <summary>
  /// True while the slot holds a packet that hasn't been read.
  /// </summary>
  private bool[] packetUsedList;
  private int absReadPos = 0;
  private bool isStopped = false;

  /// <summary>
  /// The object returned by the previous Read. It goes back into the ring only on the next Read, so
  /// a returned packet isn't reused while the reader holds it.
  /// </summary>
  private UdpPacket lastReadPacket;
  private int readWriteDistance;
  private int maxWritePos = 0;

  private bool isOverflow = false;
  private int overflowCount;
  private bool isPacketLost = false;
  private int lostCount;

  public UdpPacketList(int length, Record record, int distance) {
    lastReadPacket = new UdpPacket();
    packetList = new UdpPacket[length];
    packetUsedList = new bool[length];
    this.Record = record;
    for (int i = 0; i < packetList.Length; i++) {
      packetList[i] = new UdpPacket();
      packetUsedList[i] = false;
    }
    readWriteDistance = distance;
  }

  public UdpPacket Write(UdpPacket packet) {
    if (!IsActive)
      return packet;

    int writePos = packet.StreamPacket;
    // Updated before the window check, so even a rejected packet moves the write edge forward. The
    // edge is one past the highest packet number written.
    if (maxWritePos <= writePos)
      maxWritePos = writePos + 1;
    // Only numbers in [absReadPos, absReadPos + length) fit; with 100 slots and absReadPos 250,
    // that is 250-349.
    if (writePos < absReadPos || writePos >= absReadPos + packetList.Length) {
      if (isStopped)
	return packet;

      // maybe the packet overflow the buffer
      if (!isOverflow) {
	isOverflow = true;
	Record.Log.Write(String.Format("Buffer Overflow Start: packet {0} read {1} max {2}\n",
				       writePos, absReadPos, absReadPos + packetList.Length));
	overflowCount = 1;
      } else {
	overflowCount++;
      }
      return packet;
    }
    if (isOverflow) {
      isOverflow = false;
      Record.Log.Write(String.Format("Buffer Overflow Stop: packet count {0}\n", overflowCount,
				     absReadPos, absReadPos + packetList.Length));
    }
    int pos = writePos % packetList.Length;
    if (pos >= packetList.Length)
      pos -= packetList.Length;
    // The caller gets the slot's old object back in exchange for the one stored.
    UdpPacket returnPacket = packetList[pos];
    packetList[pos] = packet;
    packetUsedList[pos]  = true;
    return returnPacket;
  }

  public void Stop() {
    isStopped = true;
    readWriteDistance = stopDistance; // uncontionious stopping
  }

  public override bool CheckReadWriteDistance() {
    // Reading may start only once the writer is at least readWriteDistance packets ahead; Stop
    // lowers this to 1.
    if (maxWritePos - absReadPos < readWriteDistance)
      return false;
    return true;
  }

  public override Packet Read() {
    int pos;

    while (true) {
      if (absReadPos >= maxWritePos) {
	if (isStopped)
	  return null;
	if (Record.IsESSync) {
	  Record.Log.Write("stream out of data\n");
	  return null;
	}
	// Waits a second for the writer, then checks again.
	System.Threading.Thread.Sleep(1000);
      } else {
	pos = absReadPos % packetList.Length;
	if (packetUsedList[pos]) {
	  if (isPacketLost) {
	    isPacketLost = false;
	    Record.Log.Write(String.Format("{0} packets lost\n", lostCount));
	  }
	  break;
	}
	// An empty slot behind the write edge means that number never arrived. Unless stopped, it is
	// counted as lost and skipped.
	if (isStopped) return null;
	if (!isPacketLost) {
	  isPacketLost = true;
	  lostCount = 1;
	  Record.Log.Write(String.Format("packet lost {0} {1}\n",
					 maxWritePos, absReadPos));
	} else {
	  lostCount++;
	}
	absReadPos++;
      }
    }
    // Clearing the flag lets the next Write to this slot count as new data.
    packetUsedList[pos] = false;
    UdpPacket returnPacket = packetList[pos];
    packetList[pos] = lastReadPacket;
    lastReadPacket = returnPacket;
    absReadPos++;
    if (returnPacket == null)
      Record.Log.Write("PacketList returnPacket == null");
    return returnPacket;
  }
}
