/*
 * Exposes translation of interface text through the application's localisation routine.
 */
namespace SharedDesktop;

public static class DesktopLanguage
{
    public static string Translate(string text) => LabelStudio.Localisation.T(text);
}
