/*
 * Collects files written during patching and folds them into a content-hashed copy of a game tree.
 * Writes go to in-memory streams from GetWriteStream, and only when a stream is closed are its
 * bytes stored as a blob that replaces the matching entry in the root listing or inside the
 * game.rgss3a archive. The constructor loads both listings from the root hash. RehashContents,
 * called once all streams are closed, rebuilds the archive and root trees and returns the new root
 * hash.
 */
using RpgMakerPatcher;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melbetro.RpgMaker.Translator
{
    public class GameFileSink_HashedDataStore : IGameFileSink
    {
        /// <summary>
        /// Buffers every write in memory; Read, Seek and SetLength are unsupported, so callers must
        /// write front to back.
        /// </summary>
        private class HashedFileSinkStream : Stream
        {
            public override bool CanRead => false;

            public override bool CanSeek => false;

            public override bool CanWrite => true;
            public override void Flush()
            {
            }

            public override long Length => throw new NotSupportedException();

            private long position;
            public override long Position { get => position; set => position = value; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            private bool isClosed = false;
            private readonly MemoryStream inner = new MemoryStream();
            private readonly string filename;
            private readonly GameFileSink_HashedDataStore dataStore;

            public HashedFileSinkStream(string filename, GameFileSink_HashedDataStore dataStore)
            {
                this.filename = filename;
                this.dataStore = dataStore;
            }

            /// <summary>
            /// Writing after Close throws, because by then the buffer has already been handed to
            /// the store.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                if (isClosed)
                    throw new InvalidOperationException("attempted to write to a closed stream");
                inner.Write(buffer, offset, count);
            }

            public override void Close()
            {
                if (isClosed)
                    return;
                isClosed = true;
                // Data only reaches the store here, so a stream that is never closed leaves no
                // trace. A second Close does nothing.
                dataStore.SetData(filename, inner.ToArray());
            }
        }
        private readonly HashedDataStore dataStore;
        private readonly HashedDataElement_Rgss3a rgss3aElement;
        /// <summary>
        /// Root listing and the archive's inner listing, edited in place by SetData; rgss3a stays
        /// null when the game has no archive.
        /// </summary>
        private Dictionary<Q_Filename, HashedDataElement> files;
        private Dictionary<Q_Filename, HashedDataElement> rgss3a;

        public GameFileSink_HashedDataStore(HashedDataStore dataStore, string rootHash)
        {
            this.dataStore = dataStore;
            var rootElement = new HashedDataElement_Tree(dataStore, rootHash);
            // SingleOrDefault throws if more than one entry has this InvariantFilename and gives
            // null when none does; a match must be an archive element for the cast.
            rgss3aElement = rootElement.contents.Where(x => x.Key.InvariantFilename == "game.rgss3a").Select(x => (HashedDataElement_Rgss3a)x.Value).SingleOrDefault();
            files = rootElement.contents;
            if (rgss3aElement != null)
                rgss3a = rgss3aElement.Inner.contents;
        }

        public Stream GetWriteStream(string filename)
        {
            return new HashedFileSinkStream(filename, this);
        }

        internal void SetData(string _filename, byte[] data)
        {
            Q_Filename filename = new Q_Filename(_filename);
            var blobElement = new HashedDataElement_Blob(dataStore, data);
            if (rgss3a != null)
            {
                // Archive entries take priority over loose files. A match here is re-wrapped with
                // the replaced entry's XorBase so it is encoded like the old one, and that entry
                // must be an XorBlob for the cast.
                var key = rgss3a.Keys.Where(x => x.InvariantFilename == filename.InvariantFilename).SingleOrDefault();
                if (key.OriginalFilename != null)
                {
                    rgss3a[key] = new HashedDataElement_XorBlob(dataStore, blobElement, ((HashedDataElement_XorBlob)rgss3a[key]).XorBase);
                    return;
                }
            }
            // Reuses the existing key with the same InvariantFilename so the entry keeps its
            // original name; with no match, a new entry is added under the name as given.
            var files_key = files.Keys.Where(x => x.InvariantFilename == filename.InvariantFilename).Select(x => (Q_Filename?)x).SingleOrDefault() ?? filename;
            files[files_key] = blobElement;
        }

        public string RehashContents()
        {
            if (rgss3a != null)
            {
                // Rebuilds the archive around the edited listing but keeps the original header
                // values, then stores it under the existing game.rgss3a key.
                var newRgss3aElement = new HashedDataElement_Rgss3a(dataStore, new HashedDataElement_Tree(dataStore, rgss3a), rgss3aElement.headerXor, rgss3aElement.headerExtra3);
                files[files.Keys.Where(x => x.InvariantFilename == "game.rgss3a").Single()] = newRgss3aElement;
            }
            // Hashed last so the root refers to the rebuilt archive.
            var newRootElement = new HashedDataElement_Tree(dataStore, files);
            return newRootElement.Hash;
        }
    }
}
