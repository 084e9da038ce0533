using System.Diagnostics;

namespace Odak.Common;

/// <summary>
/// Kalan süreyi üstel hareketli ortalamayla (EMA) yumuşatır. <c>alpha</c> yeni ölçümün ağırlığıdır
/// (0–1; küçük değer daha sakin ama daha geç tepki). Anahtar değişince eski tempo unutulur.
/// </summary>
public sealed class EtaSmoother
{
    private readonly double _alpha;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly object _sync = new();

    private object? _key;
    private double _lastTime;      // son ilerleme örneğinin zamanı
    private double _estimateTime;  // son tahminin zamanı
    private double _lastDone;
    private double? _rate;          // iş birimi / sn (FromProgress)
    private double? _smoothed;      // kalan sn (FromEstimate)
    private bool _hasSample;

    public EtaSmoother(double alpha)
    {
        _alpha = Math.Clamp(alpha, 0.001, 1d);
    }

    public void Reset()
    {
        lock (_sync)
        {
            _key = null;
            _hasSample = false;
            _rate = null;
            _smoothed = null;
        }
    }

    /// <summary>
    /// İlerlemeden (<paramref name="done"/>/<paramref name="total"/>) kalan süre. İlk örnekte ya da
    /// ilerleme yokken <c>null</c> (henüz hesaplanamıyor).
    /// </summary>
    public TimeSpan? FromProgress(object key, double done, double total)
    {
        lock (_sync)
        {
            double now = _clock.Elapsed.TotalSeconds;
            SwitchKey(key);
            if (total <= 0) return null;
            if (done >= total) return TimeSpan.Zero;

            // Progress going backwards means a new run under the same key: start over.
            if (!_hasSample || done < _lastDone)
            {
                _hasSample = true;
                _lastTime = now;
                _lastDone = done;
                _rate = null;
                return null;
            }

            double dt = now - _lastTime;
            if (dt > 0 && done > _lastDone)
            {
                double rate = (done - _lastDone) / dt;
                _rate = _rate == null ? rate : _alpha * rate + (1 - _alpha) * _rate.Value;
                _lastTime = now;
                _lastDone = done;
            }

            if (_rate is not { } r || r <= 0) return null;
            return TimeSpan.FromSeconds((total - done) / r);
        }
    }

    /// <summary>
    /// Dışarıdan gelen kalan süre tahminini (sn) yumuşatır. Önceki değer, aradan geçen süre kadar
    /// azaltılarak yeni tahminle harmanlanır. Tahmin <c>null</c> ise eldeki değer geri sayılarak
    /// döner (hiç değer yoksa <c>null</c>).
    /// </summary>
    public TimeSpan? FromEstimate(object key, double? estimateSeconds)
    {
        lock (_sync)
        {
            double now = _clock.Elapsed.TotalSeconds;
            SwitchKey(key);

            double? previous = _smoothed is { } s ? Math.Max(0, s - (now - _estimateTime)) : null;
            _estimateTime = now;

            if (estimateSeconds is { } e && !double.IsNaN(e) && !double.IsInfinity(e))
            {
                e = Math.Max(0, e);
                _smoothed = previous == null ? e : _alpha * e + (1 - _alpha) * previous.Value;
            }
            else
            {
                _smoothed = previous;
            }

            return _smoothed is { } v ? TimeSpan.FromSeconds(v) : null;
        }
    }

    private void SwitchKey(object key)
    {
        if (Equals(_key, key)) return;
        _key = key;
        _hasSample = false;
        _rate = null;
        _smoothed = null;
    }
}
