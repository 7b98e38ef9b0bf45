using System.Buffers.Binary;
using System.Collections.Concurrent;
using LorreVex.Core;
using LorreVex.Engine.Metadata;
using LorreVex.Engine.Pages;
using LorreVex.Storage;

namespace LorreVex.Engine
{
    /// <summary>One member of a SQL Server multi-file database.</summary>
    public sealed class DataFile
    {
        public required IPageSource Source { get; init; }

        public string Name => Source.Name;

        /// <summary>
        /// The file id — taken from the file's own header where it carries one, otherwise
        /// found by the scan. <see cref="FileIdEvidence"/> records how it was identified.
        /// </summary>
        public int FileId { get; internal set; }
        /// <summary>
        /// Set to header evidence when page 0 gives an id, to page-count evidence when PFS pages
        /// decide it, or to the assigned evidence when BuildMap had to make one up.
        /// </summary>
        public string FileIdEvidence { get; internal set; } = Strings.EvidenceNone();

        public FileHeader? Header { get; internal set; }
        public bool IsLog { get; internal set; }

        public long PageCount => Source.PageCount;

        /// <summary>Per-page state, one byte per page (a <see cref="PageState"/> value).</summary>
        public byte[] States { get; internal set; } = Array.Empty<byte>();

        /// <summary>Page type seen at each page, one byte per page.</summary>
        public byte[] Types { get; internal set; } = Array.Empty<byte>();

        /// <summary>
        /// Set only once ScanFile has filled States, Types and AllocationHarvest for this file.
        /// </summary>
        public bool Scanned { get; internal set; }

        /// <summary>The highest page LSN seen in this file's own pages.</summary>
        public Lsn MaxPageLsn { get; internal set; }

        /// <summary>allocation unit → pages, as harvested by the scan of this file.</summary>
        internal ConcurrentDictionary<long, ConcurrentBag<long>>? AllocationHarvest { get; set; }

        /// <summary>The per-page state of one page of this file.</summary>
        public PageState StateOf(long page)
        {
            // Covers a file not yet scanned too: States is empty until then, so every page reads
            // as Unreadable.
            if (page < 0 || page >= States.Length)
            {
                return PageState.Unreadable;
            }

            return (PageState)States[page];
        }

        /// <summary>The number of pages of this file in a given state.</summary>
        public long Count(PageState s)
        {
            // A linear pass over every page on each call. Before the scan, States is empty and
            // every count is zero.
            long c = 0;
            foreach (byte b in States)
            {
                if (b == (byte)s)
                {
                    c++;
                }
            }

            return c;
        }
    }
}
