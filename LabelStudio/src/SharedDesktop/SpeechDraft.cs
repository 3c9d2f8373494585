/*
 * Forwards a text box and button label to the application's speech-entry helper and returns the
 * element it builds.
 */
using System.Windows;
using System.Windows.Controls;

namespace SharedDesktop;

public static class SpeechDraft
{
    public static UIElement WithButton(TextBox target, string label) => LabelStudio.SpeechEntry.WithButton(target, label);
}
