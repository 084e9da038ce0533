using Lucene.Net.Analysis;
using Lucene.Net.Util;

namespace Odak.Indexing;

public static class LuceneAnalyzerFactory
{
    /// <summary>
    /// The analyzer that writes an index of the given analyzer version. Delimiter splitting
    /// (parts of "a.b-c" as extra tokens) belongs to version 4 and is used when asked for.
    /// </summary>
    public static Analyzer CreateForIndex(string indexPath, int analyzerVersion, bool splitDelimiters)
        => new LuceneIndexService.TurkishAnalyzer(LuceneVersion.LUCENE_48, splitDelimiters && analyzerVersion >= 4);
}
