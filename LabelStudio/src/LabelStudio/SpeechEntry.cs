/*
 * Disabled speech entry: no label qualifies, and WithButton returns the box unchanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace LabelStudio;
public static class SpeechEntry{
 public static bool Suitable(string label)=>false;
 public static UIElement WithButton(TextBox target,string label)=>target;
}
