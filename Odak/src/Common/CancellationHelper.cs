namespace Odak.Common;

public static class CancellationHelper
{
    /// <summary>
    /// Kaynağı hemen iptal eder, ama <paramref name="delayMs"/> ms sonra dispose eder; token'ı hâlâ
    /// okuyan kod dispose edilmiş bir nesneye çarpmaz. <c>null</c> ise bir şey yapmaz.
    /// </summary>
    public static void CancelAndDisposeLater(CancellationTokenSource? cts, int delayMs)
    {
        if (cts == null) return;
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { return; }
        catch (AggregateException) { }

        _ = Task.Delay(delayMs).ContinueWith(_ =>
        {
            try { cts.Dispose(); } catch { }
        }, TaskScheduler.Default);
    }
}
