/*
 * LuceneSearchResponse bundles the outcome of one search: the result list, a hit total, the Lucene
 * query object, an error message and the index paths that were skipped.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Serilog;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Interop;
using Lucene.Net.Analysis.TokenAttributes;
using System.Runtime.CompilerServices;
using System.Windows.Media.Animation;
using System.Net.Http.Headers;
using RapidOcrNet;
using UglyToad.PdfPig.Writer;
using SkiaSharp;
using System.IO;
using System.Net.Http;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Threading.Channels;
using Directory = System.IO.Directory;

namespace Odak.Models
{
    public class LuceneSearchResponse
    {
        public System.Collections.Generic.List<SearchResult> Results { get; set; } = new System.Collections.Generic.List<SearchResult>();
        /// <summary>
        /// Set independently of Results.
        /// </summary>
        public int TotalHits { get; set; }
        public Lucene.Net.Search.Query LuceneQuery { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Get-only and pre-created, so callers add skipped paths to this one list instead of
        /// replacing it.
        /// </summary>
        public System.Collections.Generic.List<string> SkippedIndexPaths { get; } = new System.Collections.Generic.List<string>();
    }

}
