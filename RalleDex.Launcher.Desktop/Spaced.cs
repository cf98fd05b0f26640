/*
 * Attached property that rewrites a TextBlock's inlines whenever its Text value changes: the text
 * is upper-cased and split into one Run per character, with a thin-space Run between neighbours.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RalleDex.Launcher.Desktop;

// Inserisce il carattere U+2009, nella face Segoe UI, tra le lettere del testo
// impostato, reso in maiuscolo.
public static class Spaced
{
    private static readonly FontFamily Spacer = new("Segoe UI");

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Spaced),
            new PropertyMetadata(null, (d, e) => Fill((TextBlock)d, e.NewValue as string)));

    public static string? GetText(DependencyObject element) => (string?)element.GetValue(TextProperty);
    public static void SetText(DependencyObject element, string? value) => element.SetValue(TextProperty, value);

    private static void Fill(TextBlock block, string? text)
    {
        block.Inlines.Clear();
        var chars = (text ?? "").ToUpperInvariant();
        for (int i = 0; i < chars.Length; i++)
        {
            // No spacer before the first character, so null or empty text leaves no runs and "ab"
            // gives three runs: A, a thin space, B.
            if (i > 0)
                block.Inlines.Add(new Run("\u2009") { FontFamily = Spacer });
            block.Inlines.Add(new Run(chars[i].ToString()));
        }
    }
}
