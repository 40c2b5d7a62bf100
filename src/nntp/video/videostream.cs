/*
 * Presents a playlist of items as one continuous byte stream, reading each item's blocks in order
 * whether the item is held in memory or stored in a file. A reader calls Read, which goes through
 * OpenStream, NextBlock and NextFile to advance block by block and item by item. Meanwhile other
 * threads can replace the playlist, jump to an item, set a timeout or mark the list finished. Most
 * methods lock the single instance and share its position fields, and the setters pulse the
 * monitor so a reader waiting at the end of the list wakes up. Read returns 0 once no further item
 * arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace NntpApp.nntp.video {
    public class VideoStream {
        public static readonly VideoStream Instance = new VideoStream();

        private VideoStream() => Reset();

        private List<VideoPlaylist.Item> items;
        /// <summary>
        /// Index into items, -1 before the first item; NextFile increments it before use.
        /// </summary>
        private int currentItem;
        private List<FileBlock> blocks;
        private int currentBlock;
        private long currentOffset;
        /// <summary>
        /// Bytes still to read in the current block; zero means the block is done and the next
        /// OpenStream moves on.
        /// </summary>
        private long currentBytesLeft;
        private Stream stream;

        private int resetNum;
        private long timeoutNoData;
        private bool finished;

        public long contentLength;
        public string contentType;

        public delegate void FileOpenedDlg(VideoPlaylist.Item item);

        private event FileOpenedDlg fileOpenedEvt;
        public event FileOpenedDlg FileOpened { add { fileOpenedEvt += value; } remove { fileOpenedEvt -= value; } }


        /// <summary>
        /// The pulse lets a reader waiting in NextFile recheck whether its position now falls
        /// inside the longer list.
        /// </summary>
        public void SetItems(List<VideoPlaylist.Item> items) {
            lock (this) {
                this.items = items;
                Monitor.PulseAll(this);
            }
        }

        public void OpenItem(int num) {
            lock (this) {
                // Closing happens even when num is out of range; position is kept then, so the
                // next Read reopens the current file at currentOffset and resumes.
                Close();
                if (num < items.Count && num >= 0) {
                    // Stored one below num because NextFile increments first, so OpenItem(3)
                    // stores 2 and the next NextFile lands on 3; a reader waiting in NextFile also
                    // sees the changed index and continues.
                    currentItem = num - 1;
                    blocks.Clear();
                    currentBlock = -1;
                    currentBytesLeft = 0;
                    currentOffset = 0;

                    Monitor.PulseAll(this);

                    if (fileOpenedEvt != null) {
                        var listItem = items[num];
                        fileOpenedEvt(listItem);
                    }
                }
            }
        }

        public void Reset() {
            lock (this) {
                items = new List<VideoPlaylist.Item>();
                currentItem = -1;
                blocks = new List<FileBlock>();
                currentBlock = -1;
                currentOffset = 0;
                currentBytesLeft = 0;
                Close();
                resetNum++;
                timeoutNoData = 0;
                finished = false;
                contentLength = 0;
                contentType = null;

                Monitor.PulseAll(this);
            }
        }

        public void SetFinished() {
            lock (this) {
                finished = true;
                Monitor.PulseAll(this);
            }
        }

        public void SetTimeoutNoData(long timeoutMillis) {
            lock (this) {
                this.timeoutNoData = timeoutMillis;
                Monitor.PulseAll(this);
            }
        }

        public void SetContentType(string contentType) {
            this.contentType = contentType;
        }

        public void SetContentLength(long contentLength) {
            this.contentLength = contentLength;
        }

        public int Read(byte[] buf, int off, int len) {
            lock (this) {
                while (true) {
                    try {
                        OpenStream();

                        // Never larger than len, so the int cast fits; with len 4096 and 1000
                        // bytes left, only 1000 are requested.
                        var toRead = Math.Min(len, currentBytesLeft);
                        var readLen = stream.Read(buf, off, (int)toRead);
                        if (readLen > 0) {
                            currentBytesLeft -= readLen;
                            currentOffset += readLen;
                            return readLen;
                        } else {
                            // Figure out whether to block/wait for new files, or give up and return out
                            currentBytesLeft = 0;
                        }
                    } catch (CancelStreamException) {
                        // The caller sees 0 as end of stream.
                        return 0;
                    } catch (Exception) {
                        // Any other failure, such as an unreadable file, drops the rest of the
                        // block so the loop tries the next block instead of failing the caller.
                        currentBytesLeft = 0;
                    }
                }
            }
        }

        private void OpenStream() {
            lock (this) {
                // A stream is reused only while its block still has bytes.
                if (stream != null && currentBytesLeft > 0) {
                    // Existing stream; keep reading data from it.
                    return;
                }

                if (stream != null) {
                    Close();
                }

                // Stream is null but the block is unfinished, as after Close from outside; the
                // file is reopened at currentOffset.
                if (currentBytesLeft > 0) {
                    // Already have a block going, just need to open that file.
                    OpenCurrentFile();
                    return;
                }

                NextBlock();
                var b = blocks[currentBlock];
                // For file items the block offset is the position in the file; for in-memory items
                // it is 0.
                currentOffset = b.Offset;
                currentBytesLeft = b.Length;
                OpenCurrentFile();
            }
        }

        private void OpenCurrentFile() {
            var item = items[currentItem];
            if (item.Data != null) {
                // Semi-bogus int cast, since memorystream can't give long lengths.
                stream = new MemoryStream(item.Data, (int)currentOffset, (int)(item.Data.Length - currentOffset));
            } else {
                stream = File.OpenRead(item.Path);
                // Seeks so reading starts at the block's offset within the file.
                stream.Position = currentOffset;
            }
        }

        private void NextBlock() {
            while (true) {
                // NextFile either loads at least one block or throws, so this loop cannot spin on
                // an empty list.
                while (blocks.Count == 0) {
                    NextFile();
                }

                currentBlock++;
                if (currentBlock < blocks.Count) {
                    return;
                }

                // The current item's blocks are used up; loading the next item resets currentBlock
                // to -1, so the loop's increment starts at block 0.
                NextFile();
            }
        }

        private void NextFile() {
            while (true) {
                currentItem++;

                blocks.Clear();
                currentBlock = -1;
                currentBytesLeft = 0;
                currentOffset = 0;

                // Wait until we have something to play.
                if (currentItem >= items.Count) {
                    // Wait specified amount of time; if nothing new arrives, shutdown stream.
                    var timeout = true;
                    // With no timeout set or after SetFinished, reaching the end of the list
                    // cancels at once without waiting.
                    if (timeoutNoData > 0 && !finished) {
                        var waitItem = currentItem;
                        // Wait releases the lock, including the one Read holds, so setters can
                        // run; it returns on a pulse or after the timeout.
                        Monitor.Wait(this, (int)timeoutNoData);
                        if (currentItem != waitItem) {
                            // The position was moved while waiting; advance from the new position.
                            continue;
                        }
                        timeout = currentItem >= items.Count;
                    }
                    if (timeout) {
                        // Leaves the index on the last item so that a later Read, after items are
                        // appended, steps onto the first new one.
                        currentItem = items.Count - 1;
                        throw new CancelStreamException();
                    }
                }

                var item = items[currentItem];

                // Missing items are skipped, as are items yielding no blocks below.
                if (!item.Exists) {
                    continue;
                } else if (item.Data != null) {
                    // Make block spanning whole in-memory array
                    blocks = new List<FileBlock>();
                    var blk = new FileBlock();
                    blk.Data = item.Data;
                    blk.Length = item.Data.Length;
                    blk.Offset = 0;
                    blocks.Add(blk);
                } else {
                    blocks = FileBlock.ExtractBlocks(item.Path);
                }

                if (blocks.Count == 0) {
                    continue;
                }

                if (fileOpenedEvt != null) {
                    var listItem = items[currentItem];
                    fileOpenedEvt(listItem);
                }
                return;
            }
        }

        public void Close() {
            lock (this) {
                if (stream != null) {
                    // Close may fail (e.g. because Dispose of GZipStream fails due to broken pipe)
                    try {
                        stream.Close();
                    } catch (Exception) { }
                    // Cleared even if Close threw, so the next OpenStream opens a fresh stream.
                    stream = null;
                }
            }
        }

        private class CancelStreamException : Exception { }
    }
}
