namespace Odak.Configuration;

/// <summary>Uygulama teması; System, Windows'un uygulama temasını izler.</summary>
public enum AppTheme
{
    System,
    Light,
    Dark
}
