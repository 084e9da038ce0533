namespace Odak.Indexing;

/// <summary>Dağıtık güncelleme iptalinin sonucu.</summary>
public enum UpdateAbortResult
{
    /// <summary>İptal edilecek ayar güncellemesi yok.</summary>
    NothingToAbort,
    /// <summary>Önceki ayarlar geri yüklendi.</summary>
    Aborted,
    /// <summary>Güncelleme içeriği değiştirdiği için geri alınamaz.</summary>
    NotAbortable,
    /// <summary>İndeks başka bir bilgisayarda işleniyor.</summary>
    Busy,
    /// <summary>İptal uygulanamadı.</summary>
    Failed,
}
